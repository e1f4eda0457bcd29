using System;
using System.Reflection;
using System.IO;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis;

namespace ScriptApiDlls
{
    public class КлассДляВычесленияВыражений
    {
        private static Type НайтиТип(String type)
        {

            // The false argument returns null for an unknown type instead of throwing, so the
            // search can go on through the loaded assemblies.
            Type t = Type.GetType(type,false); //Если ссылки нет, то тут не найдем. 
                                               //Вытаскиваем только тип  через refelection
            if (t != null)
            {
                return t;
            }

            // Assemblies are searched in the order they are returned, and the first match wins, so
            // a type name found in several assemblies resolves to the first one.
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {

                t = assembly.GetType(type); //Вытаскиваем только тип  через refelection
                if (t != null)
                {
                    return t;
                }
            }

            return null;
        }

        /// <summary>
        /// This runs once per AppDomain, before the class is first used, so the handler is
        /// subscribed only once.
        /// </summary>
        static КлассДляВычесленияВыражений()
        {
            AppDomain currentDomain = AppDomain.CurrentDomain;
            currentDomain.AssemblyResolve += new ResolveEventHandler(MyResolveEventHandler);
        }

        private static Assembly MyResolveEventHandler(object sender, ResolveEventArgs args)
        {
            // Returning null tells the runtime that this handler could not resolve the request.
            return НайтиТип(new AssemblyName(args.Name).Name)?.Assembly;
        }

        public static void ЗагрузитьСборку(string ИмяФайлаСборки)
        {

            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {

                // This compares against the assembly display name, and a match skips the load so
                // the same assembly is not loaded twice.
                if (String.Equals(assembly.FullName
                    ,ИмяФайлаСборки,StringComparison.CurrentCultureIgnoreCase))return;
                
            }
            // LoadFrom throws if the file cannot be found or loaded.
            Assembly.LoadFrom(ИмяФайлаСборки) ;
        }
        private void ЗагрузитьСборки(ScriptOptions опции)
        {

        }

        /// <summary>
        /// Each read builds new options.
        /// </summary>
        public static ScriptOptions Опции
        {
            get
            {
                var path = typeof(КлассДляВычесленияВыражений).Assembly.Location;
                var directory = Path.GetDirectoryName(path);
                // #r and #load look in the application base directory and also in the folder that
                // holds this library.
                var meta = ScriptMetadataResolver.Default
                    .WithBaseDirectory(AppDomain.CurrentDomain.BaseDirectory)
                    .WithSearchPaths(directory);
                var src = ScriptSourceResolver.Default.WithBaseDirectory(AppDomain.CurrentDomain.BaseDirectory)
                    .WithSearchPaths(directory);

                var зопции = ScriptOptions.Default
                    .WithMetadataResolver(meta)
                    .WithSourceResolver(src);
                return зопции;
            }
        }
        public static object Вычислить(string Код, ScriptOptions опции)
        {


            // Result blocks until the script finishes, and script errors come wrapped in an
            // AggregateException.
            var result = CSharpScript.EvaluateAsync(Код, опции).Result;
            return result;
        }
        public static object Вычислить(string Код, ScriptOptions опции, string ИмяФайла)
        {
            var код = @"string WebsiteUrl = ""http://localhost:54361"";
            var configuration = Configuration.Default.WithDefaultLoader().WithDefaultCookies();
                var context = BrowsingContext.New(configuration);
                context.OpenAsync(WebsiteUrl).Wait();
               
               var elem=context.Active.QuerySelector<IHtmlAnchorElement>(""a.log-in"");
               if (elem==null) return context.Active.Body.InnerHtml;
               elem.NavigateAsync().Wait();
                context.Active.QuerySelector<IHtmlFormElement>(""form"").SubmitAsync(new
                {
                    User = ""User"",
                    Password = ""secret""
                }).Wait();
            context.Active.QuerySelector<IHtmlAnchorElement>(""a.secret-link"").NavigateAsync().Wait();

            return context.Active.QuerySelector(""p"").Text();
            ";

            #region пробую 
            var ref1 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AngleSharp.dll");
            var опц = Microsoft.CodeAnalysis.Scripting.ScriptOptions.Default.WithReferences(ref1)
                .WithImports(new string[] { "System", "AngleSharp","AngleSharp.Html.Dom", "AngleSharp.Dom" });
            #endregion пробую

            var result = CSharpScript.EvaluateAsync(код, опц).Result;

            return result;
        }
    }
}
