/*
 * Turns database changes into an encoded push payload, and tracks whether a site needs a new scan.
 * The PushMessage constructor chains streams: text goes into a StreamWriter, then an optional GZip
 * compressor, then an optional AES encryptor from the site, then a Base64 encoder that writes into
 * a memory buffer. Callers pick revisions with ChangeRevision, add text with Append, and finish
 * with Encode, which closes the chain and returns the Base64 text. Any write after Encode fails
 * because the writer is closed. ipsSiteStatus compares two tick counters to tell whether a scan is
 * pending.
 */
using System;
using System.IO.Compression;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Data.SqlTypes;
using RepCommon;
using sydaZo;

namespace sydaZo.GARLEVEX
{
    public class ipsSiteStatus
    {
        /// <summary>
        /// True whenever the two counters differ, so the starting values 1 and 0 make a new status
        /// report that a scan is needed.
        /// </summary>
        public bool NeedScan { get { return !(TicksToDo == TicksDone); } }
        public long TicksToDo = 1;
        public long TicksDone = 0;
        public ipsRevision siteRevision = ipsRevision.Empty;
        public void Invalidate()
        {
            // Stamps the current time so TicksToDo differs from TicksDone, and NeedScan stays true
            // until TicksDone is set to this same value.
            TicksToDo = DateTime.Now.Ticks;
        }
    }

    /// <summary>
    /// Message contenant des modifications à pusher.
    /// </summary>
    public class PushMessage
    {
        public ipsRevision CurrentRevision { get { return _CurrentRevision; } }
        public int ContentLength { get { return _ContentLength; } }
        /// <summary>
        /// Stays 0 until Encode has run. ContentLength instead counts the raw characters appended,
        /// before compression, encryption and encoding.
        /// </summary>
        public int TransportLength { get { if (_EndResult != null) return _EndResult.Length; return 0; } }

        MemoryStream _BinaryData;
        StreamWriter _StringData;
        ipsRevision _CurrentRevision = ipsRevision.Empty;
        bool _HasChangedRevision = false;
        int _ContentLength = 0;
        string _EndResult;

        public readonly int Opt;

        public PushMessage(ipsSite Site, int Opt)
        {
            this.Opt = Opt;
            _BinaryData = new MemoryStream();
            Stream S = new CryptoStream(_BinaryData, new ToBase64Transform(), CryptoStreamMode.Write);
            if ((this.Opt & ipsProtocoleSynchroGarlevex.msg_Crypte) == ipsProtocoleSynchroGarlevex.msg_Crypte)
            {
                if (Site.AESProvider != null)
                {
                    S = new CryptoStream(S, Site.AESProvider.CreateEncryptor(), CryptoStreamMode.Write);
                }
                else
                {
                    // With no AES provider the crypt bit is cleared, so Opt reports the options
                    // actually applied.
                    this.Opt &= ~ipsProtocoleSynchroGarlevex.msg_Crypte;
                }
            }
            if ((this.Opt & ipsProtocoleSynchroGarlevex.msg_Compress) == ipsProtocoleSynchroGarlevex.msg_Compress)
                S = new GZipStream(S, CompressionMode.Compress);
            _StringData = new StreamWriter(S);
            _StringData.Write("<revisions>");
        }

        public void ChangeRevision(ipsRevision NewRevision)
        {
            // The first call always opens a revision element, even for an equal revision. Later
            // calls with an equal revision do nothing, and a different one closes the open element
            // first.
            if(_CurrentRevision.CompareTo(NewRevision) != 0 || !_HasChangedRevision)
            {
                if (_HasChangedRevision) _StringData.Write("</revision>");
                _CurrentRevision = NewRevision;
                _StringData.Write(string.Format("<revision id=\"{0}\">", _CurrentRevision.Tag));
                _HasChangedRevision = true;
            }
        }

        /// <summary>
        /// Créé une message de push correct pour recevoir des données de Table par défaut (pas très optimal
        /// mais useful pour faire des remplissages indépendants)
        /// </summary>
        public static PushMessage AutoCreate(ipsSite Site, string Table)
        {
            // Photo gets no option bits and is only Base64 encoded. The listed tables are
            // compressed and encrypted, and every other table is only compressed.
            switch (Table)
            {
                case "photo":
                    return new PushMessage(Site, 0);

				case "si_site":
                case "membre":
                case "adresses":
                case "bon":
                case "si_modreg":                
                case "si_colis":
                case "si_colisdet":
                case "si_entcdecli":
                case "si_detcdecli":
                    return new PushMessage(Site, ipsProtocoleSynchroGarlevex.msg_Compress | ipsProtocoleSynchroGarlevex.msg_Crypte);

                default:
                    return new PushMessage(Site, ipsProtocoleSynchroGarlevex.msg_Compress);
            }
        }

        public void Append(string Txt)
        {
            if(!_HasChangedRevision)
            {
                ChangeRevision(ipsRevision.Empty);
            }
            _ContentLength += Txt.Length;
            _StringData.Write(Txt);
        }

        public void Append(StringBuilder Txt)
        {
            if (!_HasChangedRevision)
            {
                ChangeRevision(ipsRevision.Empty);
            }
            _ContentLength += Txt.Length;
            _StringData.Write(Txt);
        }

        public string Encode()
        {
            if(_EndResult == null)
            {
                // Closing the writer closes each wrapped stream in turn, which flushes the
                // compressor and the final cipher and Base64 blocks. A closed MemoryStream can
                // still be read with ToArray.
                _StringData.Write("</revision></revisions>");
                _StringData.Close();
                // The buffer holds only Base64 characters, so decoding it as UTF-8 gives the
                // encoded text unchanged. The cached result makes later calls return the same
                // string.
                _EndResult = Encoding.UTF8.GetString(_BinaryData.ToArray());
            }
            return _EndResult;
        }
    }
}
