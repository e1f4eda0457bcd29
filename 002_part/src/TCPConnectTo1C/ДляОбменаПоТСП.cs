/*
 * Frames messages over a TCP NetworkStream as fixed-size values and length-prefixed byte strings,
 * which may be gzip-compressed. Every read goes through one helper that blocks until exactly the
 * requested number of bytes has arrived. A reader must therefore consume fields in the same order
 * the writer produced them. A command is sent as a one-byte reply flag, then a length-prefixed
 * command name, then a compressed-string block, and ПринятьКоманду reads these three fields back
 * in that order. Integers and booleans go through BitConverter, so both ends must share byte
 * order.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Net.Sockets;


namespace TCPConnectTo1C
{
    public class ДляОбменаПоТСП
    {
        /// <summary>
        /// Every string read and write uses this code page, and both ends must use the same one or
        /// non-ASCII text is garbled.
        /// </summary>
        static public readonly Encoding CurrentEncoder = Encoding.GetEncoding(1251);

        #region Техническое подтверждение которое не видит пользователь
        /// <summary>
        /// Inflates a complete gzip payload by copying 64 KiB chunks into a growing buffer until
        /// Read returns 0; the input stream is closed along with the GZipStream because leaveOpen
        /// is false.
        /// </summary>
        static public byte[] РасжатьДанные(byte[] массивДанныхДляКоманды)
        {
            MemoryStream memoryStreamПриемаДанных = new MemoryStream(массивДанныхДляКоманды);
            MemoryStream memoryStreamДляРаспоковки = new MemoryStream();
            using (GZipStream gzipStreamРаспаковки = new GZipStream(memoryStreamПриемаДанных, CompressionMode.Decompress, false))
            {
                byte[] buffer = new byte[65536];
                int count;
                while ((count = gzipStreamРаспаковки.Read(buffer, 0, buffer.Length)) > 0)
                    memoryStreamДляРаспоковки.Write(buffer, 0, count);
            }
            return memoryStreamДляРаспоковки.ToArray();
        }

        static public byte[] СжатьДанные(byte[] Value)
        {

            MemoryStream memStreamДляПаковки = new MemoryStream();
            memStreamДляПаковки.Position = 0;
            // The GZipStream must be disposed before ToArray, because disposal writes the final
            // block and trailer, and reading earlier would give truncated gzip data;
            // MemoryStream.ToArray still works after the stream is closed.
            using (GZipStream gzipStreamДляПаковки = new GZipStream(memStreamДляПаковки, CompressionMode.Compress))
            {
                gzipStreamДляПаковки.Write(Value, 0, Value.Length);
                gzipStreamДляПаковки.Flush();

            }

            return memStreamДляПаковки.ToArray();
        }


        /// <summary>
        /// Returns exactly размерМассива bytes or throws: a negative size gives InvalidArgument,
        /// and a Read that returns 0 (peer closed) before the count is reached gives
        /// ConnectionReset. A size of 0 skips the loop and returns an empty array.
        /// </summary>
        static private byte[] МассивБайтовИзСтрима(NetworkStream стрим, int размерМассива)
        {
            if (размерМассива < 0)
                throw new SocketException((int)SocketError.InvalidArgument);
            // Читаем данные из потока частями, память выделяется по мере поступления данных
            int РазмерБуфера = Math.Min(размерМассива, 65536);
            MemoryStream Приемник = new MemoryStream(РазмерБуфера);
            byte[] Буфер = new byte[РазмерБуфера];
            int Прочитано = 0;
            while (размерМассива > Прочитано)
            { // Считали уже не все байты, надо дочитать
                // Never asks for more than is still owed, so the next field's bytes stay in the
                // stream; for 100000 bytes the reads request at most 65536 and then at most 34464.
                int ПрочитаноСейчас = стрим.Read(Буфер, 0, Math.Min(Буфер.Length, размерМассива - Прочитано));
                if (ПрочитаноСейчас == 0)
                    throw new SocketException((int)SocketError.ConnectionReset);
                Приемник.Write(Буфер, 0, ПрочитаноСейчас);
                Прочитано += ПрочитаноСейчас;

            }
            return Приемник.ToArray();
        }

        static public void ЗаписатьМассивБайтовВСтрим(NetworkStream стрим, byte[] Массив)
        {
            стрим.Write(Массив, 0, Массив.Length);
        }


        static public bool ReadBool(NetworkStream стрим)
        {
            return BitConverter.ToBoolean(МассивБайтовИзСтрима(стрим,1),0);

        }
      
        static public void Write(NetworkStream стрим,bool Value)
        {
            ЗаписатьМассивБайтовВСтрим(стрим,BitConverter.GetBytes(Value));

        }

        static public int ReadInt32(NetworkStream стрим)
        {
            return BitConverter.ToInt32(МассивБайтовИзСтрима(стрим, 4), 0);

        }
        static public void Write(NetworkStream стрим,int Value)
        {
            ЗаписатьМассивБайтовВСтрим(стрим, BitConverter.GetBytes(Value));
        }

        /// <summary>
        /// Reads a 4-byte length followed by that many bytes; a length of 0 returns an empty string
        /// without a further read.
        /// </summary>
        static public string ReadString(NetworkStream стрим)
        {
            Int32 РазмерСтроки = ReadInt32(стрим);
            if (РазмерСтроки == 0)
                return "";
            byte[] Массив = МассивБайтовИзСтрима(стрим, РазмерСтроки);
            return CurrentEncoder.GetString(Массив, 0, Массив.Length);
        }
       
        /// <summary>
        /// Value must not be null; the prefix is the encoded byte count, which in a single-byte
        /// code page equals the character count.
        /// </summary>
        static public void Write(NetworkStream стрим,string Value)
        {
            // Ставим Нулевой размер
            if (Value.Length == 0)
            {

                Write(стрим,0);
            }
            else
            {
                byte[] Массив = CurrentEncoder.GetBytes(Value);
                Write(стрим,Массив.Length);
                ЗаписатьМассивБайтовВСтрим(стрим,Массив);
            }
        }

        /// <summary>
        /// Reads a flag byte. When it is false, the rest is an ordinary ReadString block; when it
        /// is true, the rest is a 4-byte length and gzip bytes that are inflated before decoding.
        /// </summary>
        static public string ReadCompressedString(NetworkStream стрим)
        {
            bool ЕстьРаспаковка = ReadBool(стрим);
            if (!ЕстьРаспаковка)
                return ReadString(стрим);
            else
            {
                int РазмерСжатойСтроки = BitConverter.ToInt32(МассивБайтовИзСтрима(стрим, 4), 0);
                byte[] Массив = МассивБайтовИзСтрима(стрим, РазмерСжатойСтроки);
                Массив = РасжатьДанные(Массив);
                return CurrentEncoder.GetString(Массив, 0, Массив.Length);
            }
        }

        /// <summary>
        /// Writes the flag, the length and the bytes, choosing gzip only when the result is
        /// strictly smaller; gzip adds at least 18 bytes of header and trailer, so a short barcode
        /// is normally sent raw. An empty string becomes false plus a zero length, which
        /// ReadCompressedString returns as "".
        /// </summary>
        static public void WriteCompressedString(NetworkStream стрим,string Value)
        {
            // Ставим Нулевой размер
            if (Value.Length == 0)
            {
                Write(стрим,false);
                Write(стрим,0);
            }
            else
            {

                byte[] Массив, МассивСжатый;
                Массив = CurrentEncoder.GetBytes(Value);
                МассивСжатый = СжатьДанные(Массив);
                
                // Сжатые данные обычно меньше, за иключением маленьких строк,
                // тогда отправляется исходник
                if (Массив.Length > МассивСжатый.Length)
                {
                    // Отправляем признак того что есть распаковка
                    Write(стрим,true);

                    // Отправляем размер сжатой строки
                    Write(стрим,МассивСжатый.Length);
                    // сама сжатая строка
                    ЗаписатьМассивБайтовВСтрим(стрим,МассивСжатый);
                }
                else
                {
                    // Отправляем признак того что нет распаковки
                    Write(стрим,false);

                    // Отправляем размер 
                    Write(стрим,Массив.Length);
                    // сама строка
                    ЗаписатьМассивБайтовВСтрим(стрим,Массив);
                }
            }
        }

        /// <summary>
        /// The order here must match ПринятьКоманду exactly, since the wire carries no field names
        /// or types.
        /// </summary>
        public static void ОтправтьКоманду(NetworkStream strim, string Команда, string ДанныеДляКоманды, bool ЕстьОтвет)
        {
            //  Первый байт - есть ответ
            Write(strim, ЕстьОтвет);
            // Пишем команду
            Write(strim, Команда);
            WriteCompressedString(strim, ДанныеДляКоманды);
        }

        public static void ПринятьКоманду(NetworkStream strim, out string Команда, out string ДанныеДляКоманды, out bool ЕстьОтвет)
        {
            // сначала байт есть ответ на команду
            ЕстьОтвет = ReadBool(strim);
            Команда = ReadString(strim);
            ДанныеДляКоманды = ReadCompressedString(strim);

        }


        #endregion

    }//class
}//namespace
