/*
 * Turns a handheld device into a barcode sender: pressing Enter in the barcode box sends the
 * trimmed text as the command "СканированШК" to a TCP server and shows the reply. The server
 * address and port are read from the app configuration when the form is built. Each request
 * connects, sends through ДляОбменаПоТСП, reads the compressed reply and closes the socket. A
 * reply starting with "Ошибка" is also shown in a message box and keeps the barcode, while any
 * other non-empty reply clears the box for the next scan.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Windows.Forms;
using System.IO;
using TCPConnectTo1C;

namespace ТСДкакСканер
{
    public partial class Form1 : Form
    {
        IPAddress ServerAdress;
        IPEndPoint ipEndpoint;
        Socket клиент;

        // Порт
        int Port = 6891;

        public Form1()
        {
            InitializeComponent();

            // IPAddress.Parse accepts only a literal address, so ServerName must hold an IP and
            // not a host name; a missing or malformed setting throws here, and the form is not
            // created.
            ServerAdress = IPAddress.Parse(MobileConfiguration.Settings["ServerName"]);
            Port = int.Parse(MobileConfiguration.Settings["ServerPort"]);
            
            ipEndpoint = new IPEndPoint(ServerAdress, Port);
        }

        private void ОбработатьОК()
        {
             bool ОшибкаСоединения = false;
             lResult.Text = "Отправка запроса";
             // Repaints the label before the blocking network call; without it the status text
             // would not appear until the call returns.
             this.Refresh();
                string ОтветСервера = ОтправтьКоманду("СканированШК", tbBarCode.Text.Trim(), true, true, out ОшибкаСоединения);
                if (ОшибкаСоединения)
                    lResult.Text = "Ошибка Соединения";
                else
                {
                    lResult.Text = ОтветСервера;

                    if (!string.IsNullOrEmpty(ОтветСервера))
                    {
                        if (ОтветСервера.IndexOf("Ошибка") == 0)
                            MessageBox.Show(ОтветСервера);
                        else
                            tbBarCode.Text = "";
                    }
                }
        }
        
        
        private void tbBarCode_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == 13)
                ОбработатьОК();
        }


        
        /// <summary>
        /// Connects only when no socket is held, and a held socket is reused as is. On failure the
        /// user is told, the field is reset to null and false is returned.
        /// </summary>
        bool СоединитьсяССервером()
        {

            try
            {
                if (клиент == null)
                {
                    клиент = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    клиент.Connect(ipEndpoint);
                }
                return true;
            }
            catch(SocketException Ошибка)
            {
                MessageBox.Show("Ошибка соединения с сервером: " + Ошибка.Message);
                клиент.Close();
                клиент = null;
                return false;
            }
        }

        private string ОтправтьКоманду(string Команда, string ДанныеДляКоманды,bool ЕстьОтвет,bool ЗакрытьСоединение,out bool ОшибкаСоединения)
        {
            string ОтветСервера ="";
            ОшибкаСоединения = false;
            try
            {
                if (!СоединитьсяССервером())  // если не получилось соединится, выходим не делая ничего
                {
                    ОшибкаСоединения = true;
                    return  "Ошибка";
                }
                // A NetworkStream created this way does not own the socket, so disposing it leaves
                // the socket open; closing is done explicitly below.
                using(NetworkStream strim = new NetworkStream(клиент))
                {
                    try
                    {
 
                        ДляОбменаПоТСП.ОтправтьКоманду(strim, Команда, ДанныеДляКоманды, ЕстьОтвет);
                        
                        if (ЕстьОтвет)
                              ОтветСервера = ДляОбменаПоТСП.ReadCompressedString(strim);
                    }
                    catch (Exception Ошибка) when (Ошибка is SocketException || Ошибка is IOException)
                    {
                        MessageBox.Show("Ошибка  отправки данных: " + Ошибка.Message);
                        ОтветСервера = "Ошибка";
                        ОшибкаСоединения = true;
                    }


                    // Closing and nulling the socket makes the next request connect afresh;
                    // ОбработатьОК always passes true, so each scan uses its own connection.
                    if (ЗакрытьСоединение)
                    {
                        клиент.Close();
                        клиент = null;
                    }
                }
            }
            catch(SocketException Ошибка)
            {
                MessageBox.Show("Ошибка соединения с сервером: " + Ошибка.Message);
                ОтветСервера = "Ошибка";
                ОшибкаСоединения = true;
            }
            return ОтветСервера;
        }


    }//class
}//namespace
