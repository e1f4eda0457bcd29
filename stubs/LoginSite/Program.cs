// Заменитель сайта http://localhost:54361, который открывает скрипт трёхаргументного
// КлассДляВычесленияВыражений.Вычислить (ScriptApiDlls): страница со ссылкой на вход, форма входа
// (User / secret), cookie сеанса и секретная страница, открытая только с этим cookie.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace LoginSite
{
    static class Program
    {
        const string Адрес = "http://localhost:54361/";
        const string СтраницаВхода = "<html><body><form method=\"post\" action=\"/login\"><input name=\"User\">"
            + "<input name=\"Password\" type=\"password\"><input type=\"submit\" value=\"Войти\"></form></body></html>";
        static readonly Dictionary<string, string> Сеансы = new Dictionary<string, string>();

        static void Main()
        {
            var сервер = new HttpListener();
            сервер.Prefixes.Add(Адрес);
            сервер.Start();
            Console.WriteLine("Сайт слушает " + Адрес);
            while (true)
            {
                var контекст = сервер.GetContext();
                var ответ = контекст.Response;
                ответ.ContentType = "text/html; charset=utf-8";
                var байты = Encoding.UTF8.GetBytes(Страница(контекст.Request, ответ));
                ответ.OutputStream.Write(байты, 0, байты.Length);
                ответ.Close();
            }
        }

        static string Страница(HttpListenerRequest запрос, HttpListenerResponse ответ)
        {
            switch (запрос.Url.AbsolutePath)
            {
                case "/":
                    return "<html><body><a class=\"log-in\" href=\"/login\">Вход</a></body></html>";
                case "/login":
                    if (запрос.HttpMethod != "POST")
                        return СтраницаВхода;
                    var поля = HttpUtility.ParseQueryString(new StreamReader(запрос.InputStream).ReadToEnd());
                    if (поля["User"] != "User" || поля["Password"] != "secret")
                        return СтраницаВхода;
                    var сеанс = Guid.NewGuid().ToString("N");
                    Сеансы[сеанс] = поля["User"];
                    ответ.AppendHeader("Set-Cookie", "session=" + сеанс + "; Path=/");
                    return "<html><body><a class=\"secret-link\" href=\"/secret\">Секрет</a></body></html>";
                case "/secret":
                    var cookie = запрос.Cookies["session"];
                    string пользователь;
                    if (cookie == null || !Сеансы.TryGetValue(cookie.Value, out пользователь))
                        return СтраницаВхода;
                    return "<html><body><p>Секретная страница пользователя " + пользователь + "</p></body></html>";
            }
            ответ.StatusCode = 404;
            return "";
        }
    }
}
