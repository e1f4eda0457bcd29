// Пример, который стоит на месте 1С:Предприятия — хоста, загружающего библиотеки TCPConnectTo1C
// и ScriptApiDlls: создаёт их объекты, вызывает их методы и обрабатывает их события, как код 1С.
using System;
using ScriptApiDlls;
using TCPConnectTo1C;

namespace Host1C
{
    static class Program
    {
        /// <summary>
        /// Picks a mode from args[0]: "listen", "send", "scanner", "load" or "eval". There is no
        /// default case, so an unknown mode exits without doing anything. With no arguments at all,
        /// args[0] throws IndexOutOfRangeException.
        /// </summary>
        static void Main(string[] args)
        {
            switch (args[0])
            {
                case "listen":
                    var сервер = new TCPConnector();
                    // The handler is attached before the port opens. It casts the event object to
                    // СтруктураСообщения and prints its command and data.
                    сервер.ПришлоСообщениеПоTCP += объект =>
                    {
                        var сообщение = (СтруктураСообщения)объект;
                        Console.WriteLine("Команда: " + сообщение.Команда + ", Данные: " + сообщение.Данные);
                    };
                    // The optional second argument is the port number. int.Parse throws on
                    // anything that is not an integer.
                    if (args.Length > 1)
                        сервер.ОткрытьАйПиПортСНомеромПорта(int.Parse(args[1]));
                    else
                        сервер.ОткрытьАйПиПорт();
                    // Строка, набранная в консоли, — ответ кода 1С терминалу
                    string строка;
                    // ReadLine returns null at end of input, for example when stdin is closed.
                    // Only then does the loop end and the port close.
                    while ((строка = Console.ReadLine()) != null)
                        сервер.Ответить(строка);
                    сервер.Закрыть();
                    break;
                case "send":
                    // The arguments are host, port, command and data. In the tests, a false fifth
                    // flag gives empty Данные, and a false last flag keeps the connection open
                    // between calls.
                    var ответ = new TCPConnector().ОтправитьКоманду(args[1], int.Parse(args[2]), args[3], args[4], true, true);
                    Console.WriteLine("Данные: " + ответ.Данные);
                    Console.WriteLine("ОшибкаСоединения: " + ответ.ОшибкаСоединения);
                    break;
                case "scanner":
                    var сканер = new TCPConnector();
                    сканер.ДанныеОтСканера += объект =>
                    {
                        var данные = (ДанныеСканера)объект;
                        Console.WriteLine("ИмяПорта: " + данные.ИмяПорта + ", Данные: " + данные.Данные);
                    };
                    сканер.ПодключитьСканер(int.Parse(args[1]));
                    // Keeps the process alive so scanner events keep printing until input ends.
                    while (Console.ReadLine() != null) { }
                    break;
                case "load":
                    КлассДляВычесленияВыражений.ЗагрузитьСборку(args[1]);
                    Console.WriteLine(КлассДляВычесленияВыражений.Вычислить(args[2], КлассДляВычесленияВыражений.Опции));
                    break;
                case "eval":
                    // An optional third argument goes to Вычислить as an extra reference. The
                    // tests pass an assembly file name, "TCPConnectTo1C.dll", here.
                    if (args.Length > 2)
                        Console.WriteLine(КлассДляВычесленияВыражений.Вычислить(args[1], КлассДляВычесленияВыражений.Опции, args[2]));
                    else
                        Console.WriteLine(КлассДляВычесленияВыражений.Вычислить(args[1], КлассДляВычесленияВыражений.Опции));
                    break;
            }
        }
    }
}
