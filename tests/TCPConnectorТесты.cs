/*
 * Exercises TCPConnector and ДляОбменаПоТСП over loopback sockets. A replying server is built from
 * the connector, and a client sends commands with and without a reply. Other tests cover
 * reconnecting after a reset, the compression flag on strings written by the terminal's copy of
 * the library (reached through the extern alias), and the trace-file entry for a negative length.
 * Диалоги closes the modal message boxes that error cases wait on, and Обрыв plays a peer that
 * drops the connection in the middle of a command.
 */
extern alias Терминал;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using TCPConnectTo1C;
using Xunit;

static class Диалоги
{
    // MessageBox ждёт щелчка: таймер закрывает его из модального цикла того же потока
    public static Timer Закрывать()
    {
        // A Windows Forms timer ticks only through a message loop on its own thread, which the
        // modal box supplies. Disposing the returned timer stops it.
        var таймер = new Timer { Interval = 100 };
        таймер.Tick += (s, e) =>
        {
            // ToList takes a copy, because closing a form changes OpenForms while it is being
            // enumerated.
            foreach (var диалог in Application.OpenForms.Cast<Form>().Where(ф => ф.Modal).ToList())
                диалог.Close();
        };
        таймер.Start();
        return таймер;
    }
}

static class Обрыв
{
    // Принимает соединение, ждёт начала команды и сбрасывает соединение
    public static void ПринятьИСбросить(TcpListener слушатель)
    {
        using (var соединение = слушатель.AcceptSocket())
        {
            // Reading one byte makes sure the client has started sending. Linger true with a
            // timeout of 0 makes Dispose reset the connection instead of closing it normally.
            соединение.Receive(new byte[1]);
            соединение.LingerState = new LingerOption(true, 0);
        }
    }
}

public class TCPConnectorТесты
{
    /// <summary>
    /// Port 0 makes the OS pick a free port. Stop releases it so the connector can open it.
    /// </summary>
    static int СвободныйПорт()
    {
        var слушатель = new TcpListener(IPAddress.Loopback, 0);
        слушатель.Start();
        int порт = ((IPEndPoint)слушатель.LocalEndpoint).Port;
        слушатель.Stop();
        return порт;
    }

    /// <summary>
    /// Every message is recorded, but only those with ЕстьОтвет get a reply. The reply echoes
    /// "Команда: Данные", for example "Остаток: Товар №1".
    /// </summary>
    static TCPConnector ОтвечающийСервер(int порт, BlockingCollection<СтруктураСообщения> принятые)
    {
        var сервер = new TCPConnector();
        сервер.ПришлоСообщениеПоTCP += объект =>
        {
            var сообщение = (СтруктураСообщения)объект;
            принятые.Add(сообщение);
            if (сообщение.ЕстьОтвет)
                сервер.Ответить(сообщение.Команда + ": " + сообщение.Данные);
        };
        сервер.ОткрытьАйПиПортСНомеромПорта(порт);
        return сервер;
    }

    [Fact]
    public void КлиентПолучаетОтветСервера_АКомандаБезОтветаТолькоДоходит()
    {
        int порт = СвободныйПорт();
        var принятые = new BlockingCollection<СтруктураСообщения>();
        var сервер = ОтвечающийСервер(порт, принятые);
        try
        {
            var клиент = new TCPConnector();
            var ответ = клиент.ОтправитьКоманду("127.0.0.1", порт, "Остаток", "Товар №1", true, true);
            Assert.False(ответ.ОшибкаСоединения);
            Assert.Equal("Остаток: Товар №1", ответ.Данные);

            ответ = клиент.ОтправитьКоманду("127.0.0.1", порт, "Журнал", "без ответа", false, true);
            Assert.False(ответ.ОшибкаСоединения);
            Assert.Equal("", ответ.Данные);

            СтруктураСообщения сообщение;
            // Each TryTake waits up to 5000 ms. The first removes the Остаток message, so the
            // second gets Журнал.
            Assert.True(принятые.TryTake(out сообщение, 5000));
            Assert.True(принятые.TryTake(out сообщение, 5000));
            Assert.Equal("Журнал", сообщение.Команда);
            Assert.Equal("без ответа", сообщение.Данные);
            Assert.False(сообщение.ЕстьОтвет);
            // Порт не открывался: Закрыть проходит без ошибки
            клиент.Закрыть();

            // Сервер закрывает соединение, приняв команду
            using (var соединение = new TcpClient("127.0.0.1", порт))
            {
                // The raw client sends without a reply flag. Read returning 0 means the server
                // closed the connection normally, and ReadTimeout turns a hang into a failure.
                var поток = соединение.GetStream();
                ДляОбменаПоТСП.ОтправитьКоманду(поток, "Журнал", "ещё", false);
                поток.ReadTimeout = 5000;
                Assert.Equal(0, поток.Read(new byte[1], 0, 1));
            }
        }
        finally
        {
            сервер.Закрыть();
        }
    }

    [Fact]
    public void ОбрывСоединенияДаётОшибку_АСледующийВызовСоединяетсяЗаново()
    {
        var слушатель = new TcpListener(IPAddress.Loopback, 0);
        слушатель.Start();
        // The background server resets the first connection. On the second it reads one command
        // and answers "Ответ на " followed by that command's data.
        Task.Run(() =>
        {
            Обрыв.ПринятьИСбросить(слушатель);
            using (var второе = слушатель.AcceptSocket())
            using (var поток = new NetworkStream(второе))
                ДляОбменаПоТСП.WriteCompressedString(поток, "Ответ на " + ДляОбменаПоТСП.ПринятьКоманду(поток).Данные);
        });
        int порт = ((IPEndPoint)слушатель.LocalEndpoint).Port;
        var клиент = new TCPConnector();
        using (Диалоги.Закрывать())
        {
            // Соединение держится открытым между вызовами, пока не оборвётся
            var ответ = клиент.ОтправитьКоманду("127.0.0.1", порт, "Остаток", "1", true, false);
            Assert.True(ответ.ОшибкаСоединения);
            ответ = клиент.ОтправитьКоманду("127.0.0.1", порт, "Остаток", "2", true, true);
            Assert.False(ответ.ОшибкаСоединения);
            Assert.Equal("Ответ на 2", ответ.Данные);
        }
        слушатель.Stop();
    }

    [Fact]
    public void СтрокаТерминалаЧитаетсяБиблиотекой_СжатаяТолькоКогдаТакКороче()
    {
        var слушатель = new TcpListener(IPAddress.Loopback, 0);
        слушатель.Start();
        using (var клиент = new TcpClient("127.0.0.1", ((IPEndPoint)слушатель.LocalEndpoint).Port))
        using (var принятый = слушатель.AcceptSocket())
        using (var приём = new NetworkStream(принятый))
        {
            var отправка = клиент.GetStream();
            // 200 repeats of one phrase make a long, repetitive text that is expected to compress.
            // The barcode and the empty string are expected to go uncompressed.
            var длинная = new StringBuilder().Insert(0, "Строка для сжатия; ", 200).ToString();
            foreach (var (текст, сжата) in new[] { (длинная, true), ("4601234567890", false), ("", false) })
            {
                // Written by the terminal's assembly and read by the host library, so both copies
                // must agree on the format.
                Терминал::TCPConnectTo1C.ДляОбменаПоТСП.WriteCompressedString(отправка, текст);
                var признак = new byte[1];
                // Peek reads the flag byte without consuming it, so ReadCompressedString still
                // gets the whole frame. A flag value of 1 marks compression.
                принятый.Receive(признак, SocketFlags.Peek);
                Assert.Equal(сжата, признак[0] == 1);
                Assert.Equal(текст, ДляОбменаПоТСП.ReadCompressedString(приём));
            }
        }
        слушатель.Stop();
    }

    [Fact]
    public void ОтрицательнаяДлинаПишетсяВТрассировку_АСерверОтвечаетДальше()
    {
        var трассировка = Path.Combine(Path.GetDirectoryName(typeof(TCPConnector).Assembly.Location), "ТрассировкаОтладки");
        // Deleting the file first means Contains sees only this run's output.
        File.Delete(трассировка);
        int порт = СвободныйПорт();
        var сервер = ОтвечающийСервер(порт, new BlockingCollection<СтруктураСообщения>());
        try
        {
            using (var клиент = new TcpClient("127.0.0.1", порт))
            {
                var поток = клиент.GetStream();
                // A raw frame: a true flag followed by a length of -5. The later ОтправитьКоманду
                // proves the server keeps answering afterwards.
                ДляОбменаПоТСП.Write(поток, true);
                ДляОбменаПоТСП.Write(поток, -5);
            }

            var ответ = new TCPConnector().ОтправитьКоманду("127.0.0.1", порт, "Остаток", "1", true, true);
            Assert.Equal("Остаток: 1", ответ.Данные);
        }
        finally
        {
            сервер.Закрыть();
        }
        Assert.Contains("Недопустимый размер данных: -5", File.ReadAllText(трассировка, Encoding.GetEncoding(1251)));
    }
}
