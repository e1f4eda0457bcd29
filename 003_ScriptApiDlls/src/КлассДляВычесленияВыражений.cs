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
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(MyResolveEventHandler);
        }

        private static Assembly MyResolveEventHandler(object sender, ResolveEventArgs args)
        {
            // The request names an assembly: an already loaded one of that simple name answers it.
            // Returning null tells the runtime that this handler could not resolve the request.
            string имяСборки = new AssemblyName(args.Name).Name;
            return Array.Find(AppDomain.CurrentDomain.GetAssemblies(), сборка => сборка.GetName().Name == имяСборки);
        }

        public static void ЗагрузитьСборку(string ИмяФайлаСборки)
        {
            string имяСборки = AssemblyName.GetAssemblyName(ИмяФайлаСборки).FullName;

            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {

                // This compares against the display name read from the file, and a match skips the
                // load so the same assembly is not loaded twice.
                if (String.Equals(assembly.FullName
                    ,имяСборки,StringComparison.CurrentCultureIgnoreCase))return;
                
            }
            // GetAssemblyName above throws if the file cannot be found or read; LoadFrom throws if it
            // cannot be loaded.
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
                var directory = Path.GetDirectoryName(typeof(КлассДляВычесленияВыражений).Assembly.Location);
                // #r and #load look in the application base directory and also in the folder that
                // holds this library.
                var meta = ScriptMetadataResolver.Default
                    .WithBaseDirectory(AppDomain.CurrentDomain.BaseDirectory)
                    .WithSearchPaths(directory);
                var src = ScriptSourceResolver.Default.WithBaseDirectory(AppDomain.CurrentDomain.BaseDirectory)
                    .WithSearchPaths(directory);

                return ScriptOptions.Default
                    .WithMetadataResolver(meta)
                    .WithSourceResolver(src);
            }
        }
        public static object Вычислить(string Код, ScriptOptions опции)
        {


            // Result blocks until the script finishes, and script errors come wrapped in an
            // AggregateException.
            return CSharpScript.EvaluateAsync(Код, опции).Result;
        }
        public static object Вычислить(string Код, ScriptOptions опции, string ИмяФайла)
        {
            // ИмяФайла is the assembly file the code references; a relative name is found as #r
            // finds it, through the options' resolver.
            return CSharpScript.EvaluateAsync(Код, опции.AddReferences(ИмяФайла)).Result;
        }
    }
}
