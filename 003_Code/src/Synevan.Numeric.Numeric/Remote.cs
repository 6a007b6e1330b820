 /*
  * Forwards two sparse-solver calls to an HTTP service instead of native code. Each public method
  * copies its arguments into an XML-serializable message, posts the XML text through the injected
  * downloader to a URL under server, parses the reply as the same message type, and writes the
  * reply's values back into the caller's ref scalars and arrays. Message supplies the XML round
  * trip used both for the request body and for files. RemoteExtensions.Read turns a native handle
  * into bytes that can travel inside a message.
  */
 using System;
 using System.IO;
 using System.Xml.Serialization;

namespace Synevan.Numeric.Numeric
{
    public class Remote
    {
        public class Message
        {
            public static T Read<T>(String file) where T : Message
            {
                using (FileStream fs = File.OpenRead(file))
                {
                    var x = new XmlSerializer(typeof(T));
                    // Throws InvalidOperationException when the file's XML does not match T's root
                    // element and public fields.
                    return (T)x.Deserialize(fs);
                }
            }

            public static T ReadText<T>(String text) where T : Message
            {
                using (MemoryStream stream = new MemoryStream())
                using (StreamWriter writer = new StreamWriter(stream))
                {
                    // Flush must come before the rewind; otherwise the text can still sit in the
                    // writer's buffer and the deserializer sees an empty stream.
                    writer.Write(text); writer.Flush();
                    // The rewind is needed because writing leaves the position after the text, and
                    // Deserialize reads from the current position.
                    stream.Position = 0; var serializer = new XmlSerializer(typeof(T));
                    return (T)serializer.Deserialize(stream);
                }
            }

            public override string ToString()
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    // GetType is used rather than typeof(Message) so that a derived message
                    // serializes with its own fields and root element.
                    var x = new XmlSerializer(GetType());
                    x.Serialize(ms, this);
                    // Serialize leaves the position at the end, so the stream is rewound before
                    // ReadToEnd to return the whole document.
                    ms.Position = 0;
                    using (StreamReader sr = new StreamReader(ms))
                        return sr.ReadToEnd();
                }
            }

            public void Save(String file)
            {
                // Overwrites any existing file, and Read<T> on the same path rebuilds the object.
                File.WriteAllText(file, ToString());
            }
        }

        /// <summary>
        /// Wire form of the pardiso_factorize arguments. The field names become XML element names,
        /// so renaming a field changes both the XML sent and the XML accepted back.
        /// </summary>
        public class _pardiso_factorize : Message
        {
            /// <summary>
            /// Holds the bytes copied from the native handle by RemoteExtensions.Read, not the
            /// handle value itself.
            /// </summary>
            public byte[] ptr;
            public int MaxFct;
            public int MtxNum;
            public int MtxTyp;
            public int A_NumCol;
            public int A_NumNnz;
            public double[] ACmp;
            public int[] AIdr;
            public int[] ACol;
            public int[] IPerm;
            public int RhsNum;
            public int[] IParm;
            public int MsgLvl;
            public int Error;
        }

        public class _factorize : Message
        {
            /// <summary>
            /// These mirror factorize's ref scalars, and the arrays below mirror its array
            /// arguments one to one.
            /// </summary>
            public int numRow, totNnz, posRow, posStk, posNod, posPrm, posHld, posDgn, posSch;
            public double largeA;
            public Int32[] IWork;
            public int li;
            public Int32[] IIWork;
            public int numNod;
            public Int32[] IPerm;
            public int lp;
            public double[] DWork;
            public int lenFct;
            public Int32[] IParm;
            public double[] DParm;
            public Int32[] IInfo;
            public double[] DInfo;
        }

        public static Remote AMD;

        /// <summary>
        /// Takes (url, body) and returns the response body; all network I/O and its failures belong
        /// to this delegate.
        /// </summary>
        private readonly Func<string, String, String> downloader; // i.e. HTTPPost
        private readonly String server = "https://localhost:44304";

        public Remote(Func<string, String, String> downloader)
        {
            this.downloader = downloader;
        }

        /// <summary>
        /// The reply must deserialize as the same T that was sent; a reply of any other shape makes
        /// ReadText throw.
        /// </summary>
        private T post<T>(T input, String url) where T : Message
        {
            return Message.ReadText<T>(downloader(url, input.ToString()));
        }

        /// <summary>
        /// Copies element by element into the caller's existing array, because array parameters are
        /// not ref and only in-place writes reach the caller. A null reply array leaves t
        /// untouched. A reply longer than t throws IndexOutOfRangeException. A shorter reply leaves
        /// the tail of t unchanged.
        /// </summary>
        protected void Bind<T>(T[] f, T[] t)
        {
            if (f == null) return;
            for (int c = 0; c < f.Length; c++)
                t[c] = f[c];
        }
        /// <summary>
        /// The scalar overloads assign through ref, so the caller's variable receives the reply
        /// value.
        /// </summary>
        protected void Bind(int f, ref int t)
        { t = f; }
        protected void Bind(double f, ref double t)
        { t = f; }
        public void pardiso_factorize(IntPtr ptr, ref int MaxFct, ref int MtxNum, ref int MtxTyp, ref int A_NumCol, ref int A_NumNnz, double[] ACmp, int[] AIdr, int[] ACol, int[] IPerm, ref int RhsNum, int[] IParm, ref int MsgLvl, ref int Error)
        {
            // ptr is only read here; only the numeric fields and arrays flow back to the caller.
            var result = post(new _pardiso_factorize { ptr = ptr.Read(), MaxFct = MaxFct, MtxNum = MtxNum, MtxTyp = MtxTyp, A_NumCol = A_NumCol, A_NumNnz = A_NumNnz, ACmp = ACmp, AIdr = AIdr, ACol = ACol, IPerm = IPerm, RhsNum = RhsNum, IParm = IParm, MsgLvl = MsgLvl, Error = Error }, server + "/sle/pardiso_factorize");
            Bind(result.MaxFct, ref MaxFct);
            Bind(result.MtxNum, ref MtxNum);
            Bind(result.MtxTyp, ref MtxTyp);
            Bind(result.A_NumCol, ref A_NumCol);
            Bind(result.A_NumNnz, ref A_NumNnz);
            Bind(result.ACmp, ACmp);
            Bind(result.AIdr, AIdr);
            Bind(result.ACol, ACol);
            Bind(result.IPerm, IPerm);
            Bind(result.RhsNum, ref RhsNum);
            Bind(result.IParm, IParm);
            Bind(result.MsgLvl, ref MsgLvl);
            Bind(result.Error, ref Error);
        }
        public void factorize(ref int numRow, ref int totNnz, ref int posRow, ref int posStk, ref int posNod, ref int posPrm, ref int posHld, ref int posDgn, ref int posSch, ref double largeA, int[] IWork, ref int li, int[] IIWork, ref int numNod, int[] IPerm, ref int lp, double[] DWork, ref int lenFct, int[] IParm, double[] DParm, int[] IInfo, double[] DInfo)
        {
            // Same pack, post and copy-back sequence as pardiso_factorize, sent to the factorize
            // path instead.
            var result = post(new _factorize { numRow = numRow, totNnz = totNnz, posRow = posRow, posStk = posStk, posNod = posNod, posPrm = posPrm, posHld = posHld, posDgn = posDgn, posSch = posSch, largeA = largeA, IWork = IWork, li = li, IIWork = IIWork, numNod = numNod, IPerm = IPerm, lp = lp, DWork = DWork, lenFct = lenFct, IParm = IParm, DParm = DParm, IInfo = IInfo, DInfo = DInfo }, server + "/sle/factorize");
            Bind(result.numRow, ref numRow);
            Bind(result.totNnz, ref totNnz);
            Bind(result.posRow, ref posRow);
            Bind(result.posStk, ref posStk);
            Bind(result.posNod, ref posNod);
            Bind(result.posPrm, ref posPrm);
            Bind(result.posHld, ref posHld);
            Bind(result.posDgn, ref posDgn);
            Bind(result.posSch, ref posSch);
            Bind(result.largeA, ref largeA);
            Bind(result.IWork, IWork);
            Bind(result.li, ref li);
            Bind(result.IIWork, IIWork);
            Bind(result.numNod, ref numNod);
            Bind(result.IPerm, IPerm);
            Bind(result.lp, ref lp);
            Bind(result.DWork, DWork);
            Bind(result.lenFct, ref lenFct);
            Bind(result.IParm, IParm);
            Bind(result.DParm, DParm);
            Bind(result.IInfo, IInfo);
            Bind(result.DInfo, DInfo);
        }
    } 

    public static class RemoteExtensions
    {
        /// <summary>
        /// Copies a fixed 512 bytes starting at ptr into a new managed array, so ptr must address
        /// at least 512 readable bytes.
        /// </summary>
        static public byte[] Read(this IntPtr ptr)
        {
            var sz = 512;
            var bytes = new byte[sz];
            System.Runtime.InteropServices.Marshal.Copy(ptr, bytes, 0, sz);
            return bytes;
        }
    }
}
