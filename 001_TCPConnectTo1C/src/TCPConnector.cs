/*
 * Carries text commands over TCP, in both directions, and passes barcode text read from a serial
 * port to subscribers. ДляОбменаПоТСП defines the wire format: bool and int values as raw
 * BitConverter bytes, and strings as a length followed by Windows-1251 bytes, optionally
 * gzip-compressed. On the server side, TCPConnector listens on a port and handles one connection
 * at a time. Each connection carries one command, which is raised through ПришлоСообщениеПоTCP;
 * when the sender waits for a reply, the handler thread blocks until Ответить supplies it. On the
 * client side, ОтправитьКоманду sends a command in the same format over a socket that can be kept
 * open between calls. Закрыть releases the listener, the trace file, the wait event and the serial
 * port.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.IO.Ports;
using System.Reflection;
using System.Windows.Forms;


namespace TCPConnectTo1C
{
  
  
	/// <summary>
	/// Pairs a serial port name with the text read from it; instances are passed to ДанныеОтСканера
	/// subscribers.
	/// </summary>
	public class ДанныеСканера
	{
		public string ИмяПорта;
		
		public string Данные;
		
		public ДанныеСканера(string ИмяПорта, string Данные)
		{
			this.ИмяПорта = ИмяПорта;
			this.Данные = Данные;
		}
	}


	/// <summary>
	/// Result of the client-side ОтправитьКоманду; on a connection or send failure Данные is
	/// "Ошибка" and ОшибкаСоединения is true.
	/// </summary>
	public class ДанныеОтветаПоTCP
	{
		public bool ОшибкаСоединения;
		public string Данные ;
		
		public ДанныеОтветаПоTCP(string Данные, bool ОшибкаСоединения)
		{
			this.Данные = Данные ;
			this.ОшибкаСоединения = ОшибкаСоединения;

		}
	}
	
	/// <summary>
	/// One received command; ЕстьОтвет tells the server whether the sender is waiting for a reply
	/// string after the command.
	/// </summary>
	public class СтруктураСообщения
	{
		public bool ЕстьОтвет;
		public string Команда;
		public string Данные;
		
		public СтруктураСообщения(string Команда, string Данные, bool ЕстьОтвет)
		{
			this.ЕстьОтвет = ЕстьОтвет;
			this.Команда = Команда;
			this.Данные = Данные;
		}
	}
	
	/// <summary>
	/// Класс Для конвертации сообщений для отправки инта в массив байт
	/// </summary>
	public class ДляОбменаПоТСП
	{
	
        #region ShortText

        /// <summary>
        /// Code page 1251 is used for every string on the wire and for the trace file, so both ends
        /// must agree on it or non-ASCII text is garbled.
        /// </summary>
        public static readonly System.Text.Encoding CurrentEncoder = System.Text.Encoding.GetEncoding(1251);

        #endregion

        #region Compress
        /// <summary>
        /// Decompresses the specified byte array.
        /// </summary>
        /// <param name="массивДанныхДляКоманды">The byte array.</param>
        /// <returns></returns>
        public static byte[] РасжатьДанные(byte[] массивДанныхДляКоманды)
        {
            // The gzip data is read in 64 KiB chunks until Read returns 0; mi is disposed together
            // with the GZipStream because leaveOpen is false.
            MemoryStream mi = new MemoryStream(массивДанныхДляКоманды);
            MemoryStream mo = new MemoryStream();
            using (GZipStream gzs = new GZipStream(mi, CompressionMode.Decompress, false))
            {
                var buffer = new byte[65536];
                int count;
                while ((count = gzs.Read(buffer, 0, buffer.Length)) > 0)
                {
                    mo.Write(buffer, 0, count);
                }
            }
            return mo.ToArray();
        }

        /// <summary>
        /// Compresses the specified value.
        /// </summary>
        /// <param name="Value">The value.</param>
        /// <returns></returns>
        public static byte[] СжатьДанные(byte[] Value)
        {
            MemoryStream ms = new MemoryStream();
            ms.Position = 0;
            // Disposing the GZipStream writes the gzip trailer, so ToArray is called only after
            // the using block; MemoryStream.ToArray still works on a closed stream.
            using (GZipStream zipper = new GZipStream(ms, CompressionMode.Compress))
            {
                zipper.Write(Value, 0, Value.Length);
                zipper.Flush();
            }
            return ms.ToArray();
        }
        #endregion

        #region Низкоуровневое чтение записть в сеть

        /// <summary>
        /// Reads exactly размерМассива bytes, looping because NetworkStream.Read may return fewer
        /// bytes than requested. A negative length from a corrupt prefix is rejected, and a peer
        /// that closes early causes EndOfStreamException. The buffer is capped at 64 KiB, so a
        /// large length does not allocate one huge buffer up front. A size of 0 returns an empty
        /// array without reading.
        /// </summary>
        private static byte[] МассивБайтовИзСтрима(NetworkStream стрим, int размерМассива)
		{
			if (размерМассива < 0)
				throw new InvalidDataException("Недопустимый размер данных: " + размерМассива);
			using (MemoryStream ms = new MemoryStream())
			{
				byte[] buffer = new byte[Math.Min(размерМассива, 65536)];
				int count = 0;
				while (размерМассива > count)
				{
					int read = стрим.Read(buffer, 0, Math.Min(buffer.Length, размерМассива - count));
					if (read <= 0)
						throw new EndOfStreamException();
					ms.Write(buffer, 0, read);
					count += read;
				}
				return ms.ToArray();
			}
		}
		
		public static void ЗаписатьМассивБайтовВСтрим(NetworkStream стрим, byte[] Массив)
		{
			стрим.Write(Массив, 0, Массив.Length);
		}
		
        /// <summary>
        /// A bool travels as one byte and an int as four bytes in the machine's byte order, so both
        /// ends must share that order.
        /// </summary>
        public static bool ReadBool(NetworkStream стрим)
        {
            return BitConverter.ToBoolean(МассивБайтовИзСтрима(стрим,1), 0);
        }
        public static void Write(NetworkStream стрим, bool Value)
        {
            ЗаписатьМассивБайтовВСтрим(стрим, BitConverter.GetBytes(Value));
        }

        public static int ReadInt32(NetworkStream стрим)
        {
            return BitConverter.ToInt32(МассивБайтовИзСтрима(стрим, 4), 0);
        }
        public static void Write(NetworkStream стрим, int Value)
        {
            ЗаписатьМассивБайтовВСтрим(стрим, BitConverter.GetBytes(Value));
        }
        /// <summary>
        /// Layout is a 4-byte byte count followed by that many 1251 bytes; for example "abc" is 03
        /// 00 00 00 61 62 63, and a count of 0 means an empty string with nothing after it.
        /// </summary>
        public static string ReadString(NetworkStream стрим)
        {
            int count = ReadInt32(стрим);
            if (count == 0) return "";
            else return CurrentEncoder.GetString(МассивБайтовИзСтрима(стрим, count));
        }
        public static void Write(NetworkStream стрим, string Value)
        {
            // Value must not be null; an empty string is sent as a zero count only.
            if (Value.Length == 0)
            {
                Write(стрим, 0);
            }
            else
            {
                byte[] bytes = CurrentEncoder.GetBytes(Value);
                Write(стрим, bytes.Length);
                ЗаписатьМассивБайтовВСтрим(стрим, bytes);
            }
        }
        /// <summary>
        /// Layout is a bool flag, then a 4-byte length and that many bytes. The bytes are gzip data
        /// when the flag is true and plain 1251 text otherwise, which is why the false branch can
        /// reuse ReadString.
        /// </summary>
        public static string ReadCompressedString(NetworkStream стрим)
        {
            bool IsCompressed = ReadBool(стрим);
            if (!IsCompressed) return ReadString(стрим);
            else
            {

                int count = BitConverter.ToInt32(МассивБайтовИзСтрима(стрим, 4), 0);
                byte[] bytes = МассивБайтовИзСтрима(стрим, count);
                bytes = РасжатьДанные(bytes);
                return CurrentEncoder.GetString(bytes);
            }
        }
        public static void WriteCompressedString(NetworkStream стрим, string Value)
        {
            if (Value.Length == 0)
            {
                Write(стрим, false);
                Write(стрим, 0);
            }
            else
            {
                byte[] bytes = CurrentEncoder.GetBytes(Value);
                byte[] compressed = СжатьДанные(bytes);
                // Compressed form is sent only when it is actually smaller; gzip adds at least 18
                // bytes of header and trailer, so a 5-byte string grows and is sent uncompressed.
                if (bytes.Length > compressed.Length)
                {
                    Write(стрим, true);
                    Write(стрим, compressed.Length);
                    ЗаписатьМассивБайтовВСтрим(стрим, compressed);
                }
                else
                {
                    Write(стрим, false);
                    Write(стрим, bytes.Length);
                    ЗаписатьМассивБайтовВСтрим(стрим, bytes);
                }
            }
        }
        

        /// <summary>
        /// Field order is the reply flag, the command as a plain string, and the data as a
        /// compressed string; ПринятьКоманду reads them in exactly this order.
        /// </summary>
        public static void ОтправитьКоманду(NetworkStream strim, string Команда, string ДанныеДляКоманды, bool ЕстьОтвет)
        {
            Write(strim, ЕстьОтвет);
            Write(strim, Команда);
            WriteCompressedString(strim, ДанныеДляКоманды);
        }

        public static СтруктураСообщения ПринятьКоманду(NetworkStream strim)
        {
            bool ЕстьОтвет = ReadBool(strim);
            string команда = ReadString(strim);
            string данныеДляКоманды = ReadCompressedString(strim);


            return new СтруктураСообщения(команда, данныеДляКоманды, ЕстьОтвет);
        }
        #endregion
	}
	
	// Объявление класса коннектора TCP 
	public class TCPConnector
	{
		// Для работы сети 
		Socket Server;
		// Событие для приостановки транзакции
		AutoResetEvent Event;
		/// <summary>
		/// Opened by ПодключитьСканер and closed by Закрыть.
		/// </summary>
		SerialPort sp;

		// Ответ на транзакцию
		string Otvet;
		/// <summary>
		/// Created lazily by the first ЗаписатьОшибку call.
		/// </summary>
		TextWriterTraceListener myTextListener;
		int ИдПотока; 
		
		// Событие для работы с 1С 
		
		public event Action<object> ПришлоСообщениеПоTCP;
		public event Action<object> ДанныеОтСканера;
		
		#region Путь к установленной программе
		/// <summary>
		/// Folder of the executing assembly with a trailing backslash; the CodeBase URI is
		/// unescaped so that paths containing spaces come out as plain file paths.
		/// </summary>
		string AssemblyDirectory
		{
			get
			{
				string codeBase = Assembly.GetExecutingAssembly().CodeBase;
				UriBuilder uri = new UriBuilder(codeBase);
				string path = Uri.UnescapeDataString(uri.Path);
				return Path.GetDirectoryName(path)+"\\";
			}
		}
		#endregion
		
		public TCPConnector()
		{
			myTextListener = null;
		}
       
        /// <summary>
        /// The first successful call creates or truncates the trace file next to the assembly and
        /// registers a listener, and later calls add to that file. If the file cannot be opened, a
        /// message box is shown, the text still goes to the remaining trace listeners, and the next
        /// call tries to open the file again because myTextListener stays null.
        /// </summary>
        private void ЗаписатьОшибку(string Ошибка)
        {
            if (myTextListener == null)
            {
                try
                {
                    FileStream myFile1 = new FileStream(AssemblyDirectory + "ТрассировкаОтладки", FileMode.Create, FileAccess.Write, FileShare.ReadWrite); 
                    StreamWriter myWriter = new StreamWriter(myFile1, ДляОбменаПоТСП.CurrentEncoder);
                    myTextListener = new TextWriterTraceListener(myWriter);
                    Trace.Listeners.Add(myTextListener);                    
                }
                catch (Exception ex)
                {
                    MessageBox.Show(Ошибка+" "+ex.ToString());
                }
            }
            Trace.WriteLine(Ошибка);
            Trace.Flush();
            
        }
        // Открытие IP Порта
        public void ОткрытьАйПиПорт()
        {
            ОткрытьАйПиПортСНомеромПорта(6891);
        }


        /// <summary>
        /// Listens on all IPv4 interfaces with a backlog of 1 and starts a single asynchronous
        /// accept; Bind throws if the port is already in use. The wait event and the closing flag
        /// are reset here, so this must run before Ответить.
        /// </summary>
        public void ОткрытьАйПиПортСНомеромПорта(int НомерПорта)
        {
            Event = new AutoResetEvent(false);
            ИдПотока = System.Threading.Thread.CurrentThread.ManagedThreadId;
            ЭтоЗакрытие = false;
            // Создание сокета
            Server= new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Привязка объекта Socket к локальной конечной точке
            IPEndPoint ipEndPoint = new IPEndPoint(IPAddress.Any, НомерПорта);
            Server.Bind(ipEndPoint);
            // Перевод объекта сокет в режим приема соединения
            Server.Listen(1);
            
            Server.BeginAccept(new AsyncCallback(ОбработкаСоединения), Server);
        }
        
        /// <summary>
        /// Stores the reply and releases the WaitOne in ВыполнитьКоманду; it may be called from
        /// another thread, after the event handler has returned.
        /// </summary>
        public void Ответить(string Ответ)
        {
            Otvet = Ответ;
            Event.Set();
        }
        /// <summary>
        /// ЭтоЗакрытие is set before the socket is closed so that the pending accept callback,
        /// which fires on close, returns before calling EndAccept.
        /// </summary>
        public void Закрыть()
        {
        	if(Server!=null)
        	{
        		ЭтоЗакрытие = true;
        		Server.Close();
        		Server = null;
        	}
        	if(myTextListener!=null)
        	{
        		Trace.Listeners.Remove(myTextListener);
        		myTextListener.Close();
        	}
            if (Event != null) Event.Close();
            if (sp != null) sp.Close();
        }
        bool ЭтоЗакрытие = false;

        /// <summary>
        /// Handles one connection carrying one command; the client socket is closed afterwards
        /// whatever happens, and any exception is only written to the trace file.
        /// </summary>
        private void ВыполнитьКоманду(Socket client)
        {
            // Cетевой поток
            NetworkStream networkStream = new NetworkStream(client);

            try
            {
                СтруктураСообщения Команда = ДляОбменаПоТСП.ПринятьКоманду(networkStream);

                // Clears a Set left over from an earlier Ответить, so the wait below is satisfied
                // only by the reply to this command.
                Event.Reset();
                if (ПришлоСообщениеПоTCP != null)
                        ПришлоСообщениеПоTCP(Команда);


                    if (Команда.ЕстьОтвет)
                {
                    // Waits without a timeout, so a subscriber must call Ответить for every
                    // command that expects a reply; until it does, no other connection is
                    // accepted.
                    Event.WaitOne();
                    ДляОбменаПоТСП.WriteCompressedString(networkStream, Otvet);
                }
            }
            catch(Exception ex)
            {
                ЗаписатьОшибку(DateTime.Now.ToString() + ex.ToString());
            }           
            finally
            {
                networkStream.Close();
                client.Close();
            }
        }

        byte[] МассивБайтовИзСтрима(NetworkStream стрим, int размерМассива)
        {
            if (размерМассива < 0)
                throw new InvalidDataException("Недопустимый размер данных: " + размерМассива);
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] buffer = new byte[Math.Min(размерМассива, 65536)];
                int count = 0;
                while (размерМассива > count)
                {
                    int read = стрим.Read(buffer, 0, Math.Min(buffer.Length, размерМассива - count));
                    if (read <= 0)
                        throw new EndOfStreamException();
                    ms.Write(buffer, 0, read);
                    count += read;
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, so ПришлоСообщениеПоTCP handlers run there too. The next
        /// BeginAccept is issued only after the current command finishes, which makes the server
        /// handle connections strictly one after another.
        /// </summary>
        private void ОбработкаСоединения(IAsyncResult AsyncCall)
        {
            Socket sock = (Socket)AsyncCall.AsyncState;
            if (sock == null || ЭтоЗакрытие) return;
            Socket client = sock.EndAccept(AsyncCall);
            ВыполнитьКоманду(client);
            sock.BeginAccept(new AsyncCallback(ОбработкаСоединения), sock);
        }
        
        /// <summary>
        /// Opens COM&lt;n&gt; at 9600 baud with 8 data bits, no parity, one stop bit and no
        /// handshake. DataReceived runs on a serial-port worker thread, and ReadExisting takes
        /// whatever has arrived. A chunk that comes within 1000 ms of the last forwarded chunk is
        /// read and dropped. For example, with a chunk forwarded at t=0, a chunk at t=300 ms is
        /// discarded and one at t=1500 ms is forwarded.
        /// </summary>
        public void ПодключитьСканер(int НомерПорта)
        {
            sp = new SerialPort("COM"+НомерПорта);
            sp.BaudRate = 9600;
            sp.Parity = Parity.None;
            sp.StopBits = StopBits.One;
            sp.DataBits = 8;
            sp.Handshake = Handshake.None;
            

            sp.DataReceived += (sender, e) => {
                var port = (SerialPort)sender;
                string data = port.ReadExisting();
                DateTime ТекущееВремя = DateTime.Now;
                if (ТекущееВремя.Subtract(ПоследнееВремяСрабатыванияКомПорта).TotalMilliseconds > 1000)
                {
                    ПоследнееВремяСрабатыванияКомПорта = ТекущееВремя;
                    if (ДанныеОтСканера != null)
                    {
                        ДанныеОтСканера(new ДанныеСканера(port.PortName, data));
                    }
                }
            };
            sp.Open();
        }
        
        /// <summary>
        /// Initialised when the connector is constructed, so scanner data arriving in the first
        /// second after construction is dropped.
        /// </summary>
        DateTime ПоследнееВремяСрабатыванияКомПорта = DateTime.Now;

        /// <summary>
        /// Reuses an already open client socket and connects only when none exists. ServerAdress
        /// must be an IP literal; IPAddress.Parse throws FormatException for anything else, and
        /// that exception is not caught here or by the caller's SocketException handler.
        /// </summary>
        bool СоединитьсяССервером(string ServerAdress, int порт)
        {
            // Соединяемся с сервером
            IPEndPoint ep = new IPEndPoint(IPAddress.Parse(ServerAdress), порт);
            try
            {
                if (клиент == null)
                {
                    клиент = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    клиент.Connect(ep);
                }
                return true;
            }
            catch (SocketException ex)
            {
                System.Windows.Forms.MessageBox.Show("Ошибка соединения с сервером: " + ex.Message);
                // Closes the socket whose Connect just failed and clears it, so the next call
                // starts from a fresh socket.
                клиент.Close();
                клиент = null;
                return false;
            }
        }
        // Клиентская сторона
        Socket клиент;
        /// <summary>
        /// Sends one command and, when ЕстьОтвет is set, reads one compressed reply string. A
        /// NetworkStream built this way does not own the socket, so disposing it leaves клиент open
        /// for reuse by later calls. Errors are shown in a message box and reported through the
        /// returned ДанныеОтветаПоTCP rather than thrown.
        /// </summary>
        public ДанныеОтветаПоTCP ОтправитьКоманду(string ServerAdress, int порт, string Команда, string ДанныеДляКоманды,
        	                                          bool ЕстьОтвет, bool ЗакрытьСоединение)
        {
            bool ОшибкаСоединения = false;
            string Данные = "";

            try
            {
                // Соединяемся с сервером
                if (!СоединитьсяССервером(ServerAdress, порт))
                {
                    ОшибкаСоединения = true;
                    return new ДанныеОтветаПоTCP("Ошибка", ОшибкаСоединения);
                }

                // Cетевой поток
                using (NetworkStream networkStream = new NetworkStream(клиент))
                {
                    try
                    {
                        // Отправка сообщения
                        ДляОбменаПоТСП.ОтправитьКоманду(networkStream, Команда, ДанныеДляКоманды, ЕстьОтвет);

                        // Считывание ответа
                        if (ЕстьОтвет)Данные = ДляОбменаПоТСП.ReadCompressedString(networkStream);                   	
                    }
                    catch (Exception ex) when (ex is SocketException || ex is IOException)
                    {
                       System.Windows.Forms.MessageBox.Show("Ошибка  отправки данных: " + ex.Message);
                       Данные = "Ошибка";
                        ОшибкаСоединения = true;
                    }

                    // Dropping the socket after an error or on request makes the next call
                    // reconnect instead of writing to a broken connection.
                    if (ЗакрытьСоединение || ОшибкаСоединения)
                    {
                        // Закрытие сокета сервера
                        клиент.Close();
						клиент = null;
                    }
                }
            }
            catch (SocketException ex)
            {
                System.Windows.Forms.MessageBox.Show("Ошибка соединения с сервером: " + ex.Message);
                Данные = "Ошибка";
                ОшибкаСоединения = true;
            }
            
            return new ДанныеОтветаПоTCP(Данные, ОшибкаСоединения);
        }
    }
}
