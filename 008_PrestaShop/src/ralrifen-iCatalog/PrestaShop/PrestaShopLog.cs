using System;
using System.Text;
using System.IO;
using logger;
using System.Data.Common;
using System.IO.Compression;

namespace sydaZo.PrestaShop
{
    /// <summary>
    /// Fichier log specifiques aux traitements PrestaShop
    /// </summary>
    public class PrestaShopLog
    {
        string _LogFileName;
        StreamWriter _OutStream;
        ULog _ULog;
        int _Errors;
        /// <summary>
        /// Retourne le nombre d'erreurs mentionnées dans le fichier log
        /// </summary>
        public int NbErrors
        {
            get
            {
                return _Errors;
            }
        }
        int _Lines;
        /// <summary>
        /// Retourne true s'il n'y a pas eu d'écriture de log, ou si celles-ci ont été supprimées
        /// </summary>
        public bool Empty
        {
            get
            {
                // True when disabled or when nothing was added. AddWarn counts as a line.
                return _OutStream == null || (_Lines == 0 && _Errors == 0);
            }
        }
        /// <summary>
        /// Construit le fichier log
        /// </summary>
        /// <param name="log"></param>
        /// <param name="disabled">si vrai, alors on n'utilise pas de fichier log, et les fonctions AddXXX deviennent des no-op</param>
        public PrestaShopLog(ULog log, bool disabled=false)
        {
            _ULog = log;

            if (!disabled)
            {
                // The log goes to a gzip-compressed temp file. It is only readable once GetLogFile
                // has closed the writer.
                _LogFileName = Path.GetTempFileName();
                FileStream log_stream = File.Create(_LogFileName);
                Stream to_write = new GZipStream(log_stream, CompressionMode.Compress);

                _OutStream = new StreamWriter(to_write, Encoding.UTF8);
            }
        }

        /// <summary>
        /// Ajoute un warning au fichier log
        /// </summary>
        /// <param name="warnMsg"></param>
        public void AddWarn(string warnMsg)
        {
            AddInfo("Attention : " + warnMsg);
        }
        /// <summary>
        /// Ajoute une erreur au fichier log
        /// </summary>
        /// <param name="errMsg"></param>
        /// <param name="ex"></param>
        public void AddError(string errMsg, Exception ex = null)
        {
            // Counted even when disabled, so NbErrors reflects every call.
            _Errors++;

            if (_OutStream != null)
            {
                _OutStream.Write("*** Erreur *** ");
                if (ex != null)
                {
                    _OutStream.WriteLine(errMsg);
                    _OutStream.WriteLine("---");
                    _OutStream.WriteLine(ex.Message);
                    _OutStream.WriteLine("***");
                }
                else
                    _OutStream.WriteLine(errMsg);

                Exception sqlex = ex;
                // Walks the inner exception chain to the first DbException to add its message. If
                // there is none, nothing extra is written.
                while(sqlex!=null && !(sqlex is DbException))
                    sqlex = sqlex.InnerException;

                if (sqlex != null)
                {
                    _OutStream.WriteLine("Erreur comp. : ");
                    _OutStream.WriteLine(sqlex.Message);
                    _OutStream.WriteLine("***");
                    _OutStream.WriteLine();
                }
            }
            // Forwarded to ULog whether or not the file log is disabled. ex may be null here.
            _ULog.Error(ex, errMsg);
        }
        /// <summary>
        /// Ajoute une information au fichier log
        /// </summary>
        /// <param name="infoMsg"></param>
        public void AddInfo(string infoMsg)
        {
            _Lines++;

            if (_OutStream != null)
            {
                // UTC time of day only, with no date.
                _OutStream.Write(DateTime.UtcNow.ToString("HH:mm:ss"));
                _OutStream.Write(" - ");
                _OutStream.WriteLine(infoMsg);
            }
            _ULog.Info(infoMsg);
        }
        /// <summary>
        /// Retourne le nom du fichier log, compressé en gzip, de contenu UTF-8
        /// </summary>
        /// <returns></returns>
        public string GetLogFile()
        {
            if (_OutStream == null)
                return null;
            // Closing flushes the writer and finishes the gzip stream so the file is complete. The
            // writer is closed after this call.
            _OutStream.Close();
            return _LogFileName;
        }
    }
}
