/*
 * Reads an e-mail file either as an OLE compound-file message or, when the file is not a compound
 * file, as a MIME message loaded through CDO and ADODB, and then answers queries about its fields,
 * recipients and attachments. MsgOpen first closes any previous message, then either walks the
 * storage tree recursively with ScanStorageItems or walks CDO body parts with ScanBodyParts. Both
 * walks fill shared lists: stream entries in alSubStg, recipients in the parallel alDestAddr and
 * alDestName lists, and attachments in alAttachments. The query methods read only these cached
 * lists and m_sInternetHeaders, choosing their branch on m_bIsStorage. Every stored stream carries
 * one extra trailing byte, which readers strip before decoding.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace MsgHeader
{
    /// <summary>
    /// Exposed to COM through IMsgHeader. One instance holds at most one open message, and each
    /// MsgOpen call replaces it.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IMsgHeader))]
    public class MsgHeader : IMsgHeader
    {
        #region Enumerating PidTagAttachFlags
        /// <summary>
        /// Bits of the attachment flags property. Only attRenderedInBody is tested, so that
        /// attachments rendered inside the body are left out of alAttachments.
        /// </summary>
        private enum PidTagAttachFlags
        {
            attInvisibleInHtml = 0x00000001,
            attInvisibleInRtf =  0x00000002,
            attRenderedInBody =  0x00000004
        }
        #endregion

        /// <summary>
        /// m_sInternetHeaders holds raw header text. For storage files it comes from the transport
        /// headers stream; for MIME files it is the text before the first blank line.
        /// </summary>
        private string m_sInternetHeaders = "", m_sFullPath = "";
        private IStorage m_cStg;
        private CDO.Message m_cMsg;
        /// <summary>
        /// Entries are appended as they are met, and a sub-storage's own streams are added before
        /// the sub-storage entry itself. The first match for a name can therefore come from a
        /// nested storage that was enumerated earlier.
        /// </summary>
        private ArrayList alSubStg = new ArrayList();
        private ArrayList alAttachments = new ArrayList();
        /// <summary>
        /// alDestAddr and alDestName are kept parallel: index n in each list describes the same
        /// recipient. Each writer adds to the address list and inserts the name at the index that
        /// Add returned.
        /// </summary>
        private ArrayList alDestAddr = new ArrayList();
        private ArrayList alDestName = new ArrayList();
        /// <summary>
        /// Holds the last result code from the storage calls; only zero is treated as success.
        /// </summary>
        private int m_nRetVal;
        /// <summary>
        /// m_bIsStorage decides which branch every query takes, and MsgOpen sets it even when
        /// opening then fails.
        /// </summary>
        private bool m_bOpened, m_bIsStorage;

        public MsgHeader()
        {

        }

        /// <summary>
        /// Returns the live list rather than a copy, so callers see its contents change on the next
        /// MsgOpen or MsgClose.
        /// </summary>
        public ArrayList StgProp
        {
            get { return alSubStg; }
        }

        /// <summary>
        /// For storage files, the text of the class stream is compared with five known class names.
        /// Any other class, or a missing stream (which MsgGetContent reports as a placeholder
        /// string), yields MsgInvalid. An opened MIME file always counts as an e-mail.
        /// </summary>
        public MsgType Type
        {
            get
            {
                if (m_bIsStorage)
                {
                    switch (MsgGetContent("__substg1.0_001A001F"))
                    {
                        case "IPM.Note":
                            return MsgType.MsgEMail;
                        case "REPORT.IPM.Note.NDR":
                            return MsgType.MsgReport;
                        case "IPM.Task":
                            return MsgType.MsgTask;
                        case "IPM.TaskRequest":
                            return MsgType.MsgTaskReq;
                        case "IPM.TaskRequest.Accept":
                            return MsgType.MsgTaskAcc;
                        default:
                            return MsgType.MsgInvalid;
                    }
                }
                else if (m_bOpened)
                    return MsgType.MsgEMail;
                else
                    return MsgType.MsgInvalid;
            }
        }

        public int StgCount
        {
            get { return alSubStg.Count; }
        }

        /// <summary>
        /// StgIsStorageFile returns zero only for compound files. Any other result, including a
        /// failure such as a missing file, sends the path down the MIME branch. Because MsgClose
        /// runs first, a failed open leaves no earlier data behind.
        /// </summary>
        public bool MsgOpen(string sMsg)
        {
            MsgClose();

            if ((m_nRetVal=NativeMethods.StgIsStorageFile(sMsg)) == 0)
            {
                // The root storage is opened deny-write and kept until MsgClose releases it.
                m_nRetVal = NativeMethods.StgOpenStorage(sMsg, null, NativeMethods.STGM.SHARE_DENY_WRITE, IntPtr.Zero, 0, out m_cStg);
                m_bOpened = (m_nRetVal == 0);
                m_bIsStorage = true;
                if (m_bOpened)
                {
                    // m_sFullPath must be set before the scan, because ScanStorageItems checks
                    // every stream size against this file's length.
                    m_sFullPath = sMsg;
                    alSubStg.Clear();
                    // Level 0 with StgUnspec marks the root, so sub-storages opened from here are
                    // scanned at level 1, the only level whose attachment storages reach
                    // alAttachments.
                    ScanStorageItems(m_cStg, 0, StgType.StgUnspec);
                }
            }
            else
            {
                m_bIsStorage = false;
                m_bOpened = ReadMessage(sMsg,out m_cMsg);
                if (m_bOpened)
                {
                    m_sFullPath = sMsg;
                    alSubStg.Clear();
                    // At level 0, ScanBodyParts also collects the To, CC and BCC recipients before
                    // it walks the parts.
                    ScanBodyParts(m_cMsg.BodyPart, 0);
                }
            }

            return m_bOpened;
        }

        /// <summary>
        /// Loads the file into a CDO message through an ADODB stream, then reads the same file
        /// again as text to capture the header block. Any SystemException is written to the console
        /// and produces false. msg has already been assigned a new CDO.Message by then, so the out
        /// value is never null.
        /// </summary>
        private bool ReadMessage(string emlFileName, out CDO.Message msg)
        {
            bool bOpened = false;
            msg = new CDO.Message();

            try
            {
                ADODB.Stream stream = new ADODB.Stream();
                stream.Open(System.Type.Missing, ADODB.ConnectModeEnum.adModeUnknown, ADODB.StreamOpenOptionsEnum.adOpenStreamUnspecified, string.Empty, string.Empty);
                stream.LoadFromFile(emlFileName);
                stream.Flush();

                msg.DataSource.OpenObject(stream, "_Stream");
                msg.DataSource.Save();

                stream.Close();

                using (System.IO.StreamReader sr = new System.IO.StreamReader(emlFileName))
                {
                    string sMsg = sr.ReadToEnd();
                    // Singleline lets .*? cross line ends, and the lazy match stops at the first
                    // CRLF CRLF, so headers holds everything before the first blank line. If the
                    // file has no blank line, the match fails and the group value is an empty
                    // string.
                    Regex re = new Regex(@"^(?<headers>.*?)\r\n\r\n.*", RegexOptions.Singleline);
                    Match m = re.Match(sMsg);
                    m_sInternetHeaders = m.Groups["headers"].Value;
                }

                bOpened = true;
            }
            catch (SystemException ex)
            {
                Console.WriteLine(ex.Message);
            }

            return bOpened;
        }

        /// <summary>
        /// Enumerates the elements of one storage one at a time, records each in alSubStg, and
        /// recurses into sub-storages at nLevel + 1. stgT names the kind of storage being scanned.
        /// In an attachment storage the streams fill the local attach record; in a recipient
        /// storage they fill the slot reserved at nIndex; in any other storage only the transport
        /// headers stream is used.
        /// </summary>
        private void ScanStorageItems(IStorage stg, int nLevel, StgType stgT)
        {
            bool bIsAttach = false;
            uint fetched;
            int nIndex = 0;
            IEnumSTATSTG ppEnum;
            System.Runtime.InteropServices.ComTypes.STATSTG[] rgelt = new System.Runtime.InteropServices.ComTypes.STATSTG[1];
            if (stgT == StgType.StgRecip)
            {
                // Reserves one recipient slot. Add returns the new index n, and inserting an empty
                // name at n keeps both lists aligned, provided they had equal lengths beforehand.
                nIndex = alDestAddr.Add("");
                alDestName.Insert(nIndex, "");
            }

            // attach is assembled from several streams of the same storage (file name, data and
            // flags) and is added only after every element has been enumerated.
            strAttachment attach = new strAttachment();
            attach.nSize = -1;
            attach.sName = "";
            stg.EnumElements(0, IntPtr.Zero, 0, out ppEnum);
            ppEnum.Reset();

            // Next returns zero while it still fetches an element; any other result ends the loop.
            while (ppEnum.Next(1, rgelt, out fetched) == 0)
            {
                strStgInfo strO = new strStgInfo();
                strO.sName = rgelt[0].pwcsName;
                long cbSize = rgelt[0].cbSize;
                // The size from the directory entry is replaced by 0 when it is negative, reaches
                // Int32.MaxValue or exceeds the whole file's length. For example, a cbSize of 5000
                // in a 4000-byte file becomes 0, which keeps the read buffer no larger than the
                // file.
                strO.nSize = (cbSize >= 0 && cbSize < Int32.MaxValue && cbSize <= new System.IO.FileInfo(m_sFullPath).Length) ? (Int32)cbSize : 0;
                strO.nLevel = nLevel;

                switch (rgelt[0].type)
                {
                    case (int)NativeMethods.STGTY.STGTY_STREAM:
                        // The buffer returned is one byte longer than the stream, so a 10-byte
                        // stream gives sContent of 11 bytes, and nSize becomes 11 on the next
                        // line.
                        strO.sContent = MsgGetStreamData(stg, strO.sName, strO.nSize, rgelt[0].pwcsName.EndsWith("F"));
                        strO.nSize = strO.sContent.Length;
                        alSubStg.Add(strO);//Save non storage to alSubStg
                        string sName = strO.sName;
                        switch (stgT)
                        {
                            case StgType.StgAttach:
                                if (sName.CompareTo("__substg1.0_3707001F") == 0)//FileName
                                {
                                    // nSize - 1 drops the extra byte. For a 10-byte UTF-16 stream
                                    // (nSize 11), 10 bytes are decoded, which gives 5 characters.
                                    attach.sName = Encoding.Unicode.GetString(strO.sContent, 0, strO.nSize - 1);
                                }
                                else if (sName.CompareTo("__substg1.0_37010102") == 0)//Content Data
                                {
                                    // The binary data is also read as ASCII text so that
                                    // ParseMultiPartContent can add any attachments found in MIME
                                    // content inside it. The stored copy then excludes the extra
                                    // byte.
                                    string sContent=Encoding.ASCII.GetString(strO.sContent);
                                    ParseMultiPartContent(sContent);
                                    attach.nSize = strO.nSize - 1;
                                    attach.sContent = new byte[attach.nSize];
                                    Buffer.BlockCopy(strO.sContent, 0, attach.sContent, 0, attach.nSize);
                                }
                                else if (sName.CompareTo("__properties_version1.0") == 0)
                                {
                                    byte[] arrProps;
                                    // Passing true makes SearchProperty skip 8 bytes at the start
                                    // of the properties stream. bIsAttach is true only when the
                                    // flags value has attRenderedInBody set, and such an
                                    // attachment is not listed.
                                    if (SearchProperty(true, strO.sContent, 0x37140003, out arrProps))//Search AttachFlags
                                    {
                                        ulong uFlag = BitConverter.ToUInt32(arrProps, 0);
                                        bIsAttach = ((uFlag & (ulong)PidTagAttachFlags.attRenderedInBody) == (ulong)PidTagAttachFlags.attRenderedInBody);
                                    }
                                }
                                break;
                            // The address and the display name are written into the slot reserved
                            // at the top. When several address streams exist, the one enumerated
                            // last decides the address.
                            case StgType.StgRecip:
                                if (sName.CompareTo("__substg1.0_39FE001F") == 0)
                                {
                                    alDestAddr[nIndex] = (Encoding.Unicode.GetString(strO.sContent, 0, strO.nSize - 1));
                                }
                                if (sName.CompareTo("__substg1.0_3003001F") == 0 || sName.CompareTo("__substg1.0_403E001F") == 0)
                                {
                                    alDestAddr[nIndex] = (Encoding.Unicode.GetString(strO.sContent, 0, strO.nSize - 1));
                                }
                                else if (sName.CompareTo("__substg1.0_3001001F") == 0)
                                {
                                    alDestName[nIndex] = Encoding.Unicode.GetString(strO.sContent, 0, strO.nSize - 1);
                                }
                                break;
                            default:
                                // Reached for the root and for unspecified sub-storages. A headers
                                // stream found in a later nested storage overwrites the value
                                // taken from an earlier one.
                                if (sName.CompareTo("__substg1.0_007D001F") == 0)
                                {
                                    m_sInternetHeaders = (Encoding.Unicode.GetString(strO.sContent, 0, strO.nSize - 1));
                                }
                                break;
                        }
                        break;
                    case (int)NativeMethods.STGTY.STGTY_STORAGE:
                        // A 24-byte marker stands in for the content of a storage entry, so
                        // MsgGetContent on that entry returns the marker text followed by zero
                        // bytes.
                        strO.sContent = new byte[24];
                        Encoding.ASCII.GetBytes("<SUBSTORAGE>").CopyTo(strO.sContent,0);
                        StgType stgType = StgType.StgUnspec;

                        // Attachment and recipient storages are recursed with their kind so that
                        // their streams fill attach or the recipient slot. Any other sub-storage,
                        // except the embedded message, is scanned as unspecified.
                        if (strO.sName.StartsWith("__attach_version1.0_#"))
                        {
                            stgType = StgType.StgAttach;
                            MsgGetStorageData(strO.sName, nLevel, stgType, stg);
                        }
                        else if (strO.sName.StartsWith("__recip_version1.0_#"))
                        {
                            stgType = StgType.StgRecip;
                            MsgGetStorageData(strO.sName, nLevel, stgType, stg);
                        }
                        else if (strO.sName.CompareTo("__substg1.0_3701000D") == 0)
                        {
                            // The embedded message storage is only opened and queried with Stat.
                            // Its streams are not scanned, so they never appear in alSubStg.
                            IStorage stgMsg = MsgGetEmbeddedMsg(strO.sName, stg);
                            System.Runtime.InteropServices.ComTypes.STATSTG statstg;
                            if (stgMsg != null)
                                stgMsg.Stat(out statstg, STATFLAG.STATFLAG_NONAME);
                        }
                        else
                            MsgGetStorageData(strO.sName, nLevel, stgType, stg);
                        // Added after the recursion has finished, so the storage entry follows its
                        // own children in alSubStg.
                        alSubStg.Add(strO);//Save storage to alSubStg
                        break;
                    case (int)NativeMethods.STGTY.STGTY_PROPERTY:
                        Encoding.ASCII.GetBytes("<PROPRIETA'>").CopyTo(strO.sContent, 0);
                        alSubStg.Add(strO);
                        break;
                    case (int)NativeMethods.STGTY.STGTY_LOCKBYTES:
                        Encoding.ASCII.GetBytes("<LOCKBYTES>").CopyTo(strO.sContent, 0);
                        alSubStg.Add(strO);
                        break;
                }
            }

            // Only attachment storages directly under the root (level 1) produce alAttachments
            // entries, and only when they are not rendered in the body. Deeper attachments stay
            // visible only in alSubStg.
            if (stgT == StgType.StgAttach && nLevel == 1)//Downloadable attachment in first level
            {
                if (!bIsAttach)
                    alAttachments.Add(attach);
            }
        }

        /// <summary>
        /// At level 0, collects recipients from To and CC, and from BCC only when To is
        /// undisclosed-recipients. It then walks the child parts: multipart/mixed recurses,
        /// text/plain and text/html are recorded with their decoded size, and any other part is
        /// passed to AddAttachment.
        /// </summary>
        private void ScanBodyParts(CDO.IBodyPart bp, int nLevel)
        {
            strStgInfo strO = new strStgInfo();

            if (nLevel == 0)
            {
                //get To:
                bool bUndisclosed = false;
                // The CDO To property is preferred; when it is empty, the raw To header field is
                // used instead.
                string sTo = m_cMsg.To;
                if (sTo.Length == 0)
                    sTo = MsgGetHeader("to");
                if (sTo.Length != 0)
                {
                    // Matches a To value made only of the undisclosed-recipients group, optionally
                    // quoted, optionally followed by " <undisclosed-recipients:>" and NUL
                    // characters. Such a message takes its recipients from BCC instead.
                    if (!Regex.IsMatch(sTo, @"^[""]?undisclosed-recipients:[""]?( <undisclosed-recipients:>)?[\000]*?$"))
                    {
                        // The repeated group leaves one capture per recipient. For "\"Ann\" <a@x>,
                        // Bob <b@y>", the emails are a@x and b@y and the names are Ann and Bob. An
                        // address written without angle brackets is not captured.
                        Match m = Regex.Match(sTo, @"([""]?(?<name>.*?)[""]?[\s]*<(?<email>.*?)>(,[\s]*|[\000]*|$))+");
                        for (int i = 0; i < m.Groups["email"].Captures.Count; i++)
                        {
                            int nIndex=alDestAddr.Add(m.Groups["email"].Captures[i].Value);
                            alDestName.Insert(nIndex, m.Groups["name"].Captures[i].Value);
                        }
                    }
                    else
                        bUndisclosed = true;
                }

                //get CC:
                string sCC = m_cMsg.CC;
                // CC uses the same fallback to the raw header and the same name and address
                // pattern as To.
                if (sCC.Length == 0)
                    sCC = MsgGetHeader("cc");
                if (sCC.Length != 0)
                {
                    Match m = Regex.Match(sCC, @"([""]?(?<name>.*?)[""]?[\s]*<(?<email>.*?)>(,[\s]*|[\000]*|$))+");
                    for (int i = 0; i < m.Groups["email"].Captures.Count; i++)
                    {
                        int nIndex = alDestAddr.Add(m.Groups["email"].Captures[i].Value);
                        alDestName.Insert(nIndex, m.Groups["name"].Captures[i].Value);
                    }
                }
                //get BCC:
                if (bUndisclosed)
                {
                    // BCC is read only for undisclosed-recipients messages, whose real recipients
                    // appear nowhere else.
                    string sBCC = m_cMsg.BCC;
                    if (sBCC.Length == 0)
                        sBCC = MsgGetHeader("bcc");
                    if (sBCC.Length != 0)
                    {
                        Match m = Regex.Match(sBCC, @"([""]?(?<name>.*?)[""]?[\s]*<(?<email>.*?)>(,[\s]*|[\000]*|$))+");
                        for (int i = 0; i < m.Groups["email"].Captures.Count; i++)
                        {
                            int nIndex = alDestAddr.Add(m.Groups["email"].Captures[i].Value);
                            alDestName.Insert(nIndex, m.Groups["name"].Captures[i].Value);
                        }
                    }
                }
            }

            //get Body and Attachments:
            
            for (int i = 1; i <= bp.BodyParts.Count; i++)
            {
                // The CDO BodyParts collection is indexed from 1, which is why the loop runs from
                // 1 to Count.
                CDO.IBodyPart bPart = bp.BodyParts[i];
                string sType = bPart.ContentMediaType;
                if (sType.CompareTo("multipart/mixed") == 0)
                    ScanBodyParts(bPart, nLevel + 1);
                else if (sType.CompareTo("text/plain") == 0)
                {
                    strO.sName = sType;
                    // Only the size and media type are recorded for MIME text parts. MsgGetContent
                    // does not serve MIME files, so no content is kept.
                    strO.nSize = bPart.GetDecodedContentStream().Size;
                    strO.nLevel = nLevel;
                    alSubStg.Add(strO);
                }
                else if (sType.CompareTo("text/html") == 0)
                {
                    strO.sName = sType;
                    strO.nSize = bPart.GetDecodedContentStream().Size;
                    strO.nLevel = nLevel;
                    alSubStg.Add(strO);
                }
                else
                    AddAttachment(bPart);
            }
        }

        /// <summary>
        /// Parts without a file name are skipped. Otherwise the decoded content is copied in full
        /// into a new buffer, and the name has one leading and one trailing double quote removed.
        /// </summary>
        private void AddAttachment(CDO.IBodyPart bp)
        {
            string sName = bp.FileName;
            if (sName.Length != 0)
            {
                strAttachment attach = new strAttachment();
                int nSize = bp.GetDecodedContentStream().Size;
                attach.nSize = nSize;
                // The pattern matches a quote only at the start or the end, so "\"a.pdf\"" becomes
                // a.pdf while quotes inside the name stay.
                attach.sName = Regex.Replace(sName, // string to search in, works like String.Trim(chars);
                        "^\"|\\\"$",
                        delegate (Match match)
                        {
                            return match.Value.Replace("\"", string.Empty);
                        });
                attach.sContent = new byte[nSize];

                // A fresh decoded stream is requested for the read, and nSize bytes are read from
                // its start.
                IStream anIstream = (IStream)bp.GetDecodedContentStream();
                anIstream.Read(attach.sContent, nSize, IntPtr.Zero);
    
                alAttachments.Add(attach);
            }
        }

        /// <summary>
        /// Does nothing unless a message is open. The sub-storages opened during the scan are not
        /// released one by one, so forcing a collection and waiting for finalizers lets their
        /// wrappers drop their references along with the root's. In the MIME branch the lists are
        /// cleared only when m_cMsg is set, while the path and the open flag are reset in both
        /// branches.
        /// </summary>
        public void MsgClose()
        {
            if (m_bOpened)
            {
                if (m_bIsStorage)
                {
                    if (m_cStg != null)
                    {
                        Marshal.ReleaseComObject(m_cStg);
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                    }

                    alSubStg.Clear();
                    alAttachments.Clear();
                    alDestAddr.Clear();
                    alDestName.Clear();
                    m_cStg = null;
                }
                else
                {
                    if (m_cMsg != null)
                    {
                        alSubStg.Clear();
                        alAttachments.Clear();
                        alDestAddr.Clear();
                        alDestName.Clear();
                        m_cMsg = null;
                    }
                }
                m_sFullPath = "";
                m_bOpened = false;
            }
        }

        /// <summary>
        /// Serves storage files only, and returns "" when nothing is open or the file is MIME. It
        /// finds the first alSubStg entry with this exact name and decodes it without the extra
        /// byte. An absent name returns "&lt;Elemento non presente&gt;".
        /// </summary>
        public string MsgGetContent(string sStrName)
        {
            if (!m_bOpened)
                return "";
            if(!m_bIsStorage)
                return "";

            // Names ending in F are decoded as UTF-16, and all others as ASCII. For example,
            // "__substg1.0_0037001F" is read as Unicode, while a name ending in 0102 is read as
            // ASCII.
            bool bIsUnicode = sStrName.EndsWith("F");
            int nIndex = SearchStorage(sStrName);
            if (nIndex >= 0)
            {
                //Copy stream data removing the 0 terminator
                byte[] bContent = new byte[((strStgInfo)alSubStg[nIndex]).sContent.Length-1];
                Buffer.BlockCopy(((strStgInfo)alSubStg[nIndex]).sContent, 0, bContent, 0, bContent.Length);

                if (bIsUnicode)
                    return Encoding.Unicode.GetString(bContent);
                return Encoding.ASCII.GetString(bContent);
            }
            return "<Elemento non presente>";
        }

        /// <summary>
        /// Same decoding as the name-based overload, but by list position. A negative or too-large
        /// index returns the placeholder text.
        /// </summary>
        public string MsgGetContent(int i)
        {
            if (!m_bOpened)
                return "";
            if(!m_bIsStorage)
                return "";

            if (i >= 0 && i < alSubStg.Count)
            {
                bool bIsUnicode = ((strStgInfo)alSubStg[i]).sName.EndsWith("F");
                //Copy stream data removing the 0 terminator
                byte[] bContent = new byte[((strStgInfo)alSubStg[i]).sContent.Length - 1];
                Buffer.BlockCopy(((strStgInfo)alSubStg[i]).sContent, 0, bContent, 0, bContent.Length);

                if (bIsUnicode)
                    return Encoding.Unicode.GetString(bContent);
                return Encoding.ASCII.GetString(bContent);
            }
            return "<Elemento non presente>";
        }

        /// <summary>
        /// Reads the properties stream as 16-byte records, after skipping 8 bytes when bAttach is
        /// true. The first 4 bytes of a record are read as a little-endian tag, and the value is
        /// taken from byte 8 of the first record whose tag equals nPropID. The result is true only
        /// on a match, and bPropVal always holds 4 or 8 bytes, which are zeros when nothing
        /// matched.
        /// </summary>
        private bool SearchProperty(bool bAttach,byte[] sStgContent, ulong nPropID, out byte[] bPropVal)
        {
            bool bFound = false;
            int OffSetPreload=bAttach?8:0;
            // j is the usable length in bytes: the decoded character count doubled, minus 2, minus
            // the skipped offset. A result of zero or less returns a 4-byte zero value at once.
            char[] sdata = Encoding.Unicode.GetChars(sStgContent);
            int j = Buffer.ByteLength(sdata) - 2;//8 byte are unused
            j-= OffSetPreload;
            if (j <= 0)
            {
                bPropVal = new byte[4];
                return false;
            }
            // The bytes are laid out as rows of 16. With j = 40 there are 3 rows: rows 0 and 1 are
            // full, and row 2 holds bytes 32 to 39 followed by zeros.
            int nChunk = (int)Math.Ceiling(((double)j) / 16);
            byte[,] arrB = new byte[nChunk, 16];
            int i = 0;
            
            for (; i < nChunk - 1; i++)
            {
                int c = 0;
                for (; c < 16; c++)
                    arrB[i, c] = sStgContent[i * 16 + c + OffSetPreload];
            }
            i = (nChunk - 1) * 16;
            for (; i < j; i++)
                arrB[nChunk - 1, i - (nChunk - 1) * 16] = sStgContent[i + OffSetPreload];

            // The low 16 bits of the tag give the value type. 0x37140003 has type 0x0003 and reads
            // 4 bytes; type 0x0040 reads 8; any other type reads 4.
            ulong Prop = nPropID & 0xFFFF;
            int nSize;
            switch (Prop)
            {
                case 0x0003://PT_LONG
                    nSize = 4;
                    break;
                case 0x0040://PT_SYSTIME
                    nSize = 8;
                    break;
                default:
                    nSize = 4;
                    break;
            }
            // arrV is prefilled with zeros, so the returned array has nSize bytes even when no
            // record matches.
            ArrayList arrV=new ArrayList(nSize);
            for(i=0;i<nSize;i++)
                arrV.Add((byte)0);
            for (i = 0; i <= arrB.GetUpperBound(0); i++)
            {
                byte[] b = new byte[4];
                int c=0;
                //Evaluate PropID
                for (; c < 4; c++)
                    b[c] = arrB[i, c];
                ulong nProp = BitConverter.ToUInt32(b, 0);
                // The assignment inside the test leaves bFound true only for the record that
                // matched, because the loop breaks there. Row bytes 03 00 14 37 read as
                // 0x37140003.
                if (bFound = (nProp == nPropID))//Found
                {
                    // Value bytes start at offset 8 of the row, so even an 8-byte value ends at
                    // index 15 and stays within the row.
                    for (c = 0; c < nSize; c++)
                        arrV[c] = arrB[i, c + 8];
                    break;
                }
            }
            try
            {
                bPropVal = (byte[])arrV.ToArray(typeof(byte));
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.Message);
                byte[] b = new byte[4];
                bPropVal = b;
                bFound = false;
            }
            return bFound;
        }

        /// <summary>
        /// Linear search for the first entry with exactly this name, using the invariant culture;
        /// it returns -1 when none matches.
        /// </summary>
        private int SearchStorage(string sStrName)
        {
            int nIndex = -1;
            for (int i = 0; i < alSubStg.Count; i++ )
            {
                if (((strStgInfo)alSubStg[i]).sName.Equals(sStrName, StringComparison.InvariantCulture))
                {
                    nIndex = i;
                    break;
                }
            }
            return nIndex;
        }

        private byte[] MsgGetStreamData(IStorage stg, string sStgName, int nSize, bool bIsUnicode)
        {
            IStream stm;
            // The buffer is always one byte longer than the requested size, so even a size of 0
            // yields one zero byte.
            byte[] sData = new byte[nSize+1];//UTF-16LE string terminator is 00 00

            try
            {
                stg.OpenStream(sStgName, IntPtr.Zero, ((uint)NativeMethods.STGM.DIRECT | (uint)NativeMethods.STGM.READ | (uint)NativeMethods.STGM.SHARE_EXCLUSIVE), 0, out stm);
                stm.Read(sData, nSize, IntPtr.Zero);
            }
            catch
            {
                // Any failure to open or read leaves a zeroed buffer of the same length, which
                // readers then treat as empty content.
                Array.Clear(sData, 0, nSize+1);
            }
            return sData;
        }

        /// <summary>
        /// A null container means the root storage. The child storage is opened and scanned one
        /// level deeper. Any exception from that scan, including one raised by deeper recursion,
        /// returns false, and the entries added before it remain in the lists.
        /// </summary>
        private bool MsgGetStorageData(string sStgName, int nLevel, StgType st, IStorage stgContainer)
        {
            IStorage substg;
            try
            {
                if (stgContainer == null)
                    stgContainer = m_cStg;
                stgContainer.OpenStorage(sStgName, null, ((uint)NativeMethods.STGM.DIRECT | (uint)NativeMethods.STGM.READ | (uint)NativeMethods.STGM.SHARE_EXCLUSIVE), IntPtr.Zero, 0, out substg);
                ScanStorageItems(substg, nLevel + 1, st);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns null when the child storage cannot be opened.
        /// </summary>
        private IStorage MsgGetEmbeddedMsg(string sStgName, IStorage stgContainer)
        {
            IStorage substg = null;
            try
            {
                if (stgContainer == null)
                    stgContainer = m_cStg;
                stgContainer.OpenStorage(sStgName, null, ((uint)NativeMethods.STGM.DIRECT | (uint)NativeMethods.STGM.READ | (uint)NativeMethods.STGM.SHARE_EXCLUSIVE), IntPtr.Zero, 0, out substg);

            }
            catch { }
            return substg;
        }

        /// <summary>
        /// For storage files, searches the cached header text for a line that starts with the name,
        /// a colon and one space, and returns the rest of that line. The name match is
        /// case-sensitive there. For MIME files, CDO fields are matched case-insensitively by their
        /// urn:schemas:mailheader: name, and a matching field of empty type ends the search with
        /// "".
        /// </summary>
        public string MsgGetHeader(string sHeader)
        {
            string sValue = "";

            if (m_bIsStorage)
            {
                // Multiline makes ^ match at each line start. For example, with "Subject:
                // Hi\r\nTo: a" and sHeader "Subject", the result is Hi.
                Regex r = new Regex(@"^" + sHeader + @": (?<hdrval>.*?)(\r\n|$)", RegexOptions.Multiline);
                Match m = r.Match(m_sInternetHeaders);
                if (m.Success)
                    sValue = m.Groups["hdrval"].Value;
            }
            else
            {
                // The second accepted field name carries a two-character prefix before the header
                // name, and it is handled exactly like the plain name.
                for (int i = 0; i < m_cMsg.Fields.Count; i++)
                {
                    if (m_cMsg.Fields[i].Name.Equals("urn:schemas:mailheader:" + sHeader, StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (m_cMsg.Fields[i].Type == ADODB.DataTypeEnum.adEmpty)
                            break;
                        sValue = m_cMsg.Fields[i].Value.ToString();
                        break;
                    }
                    else if (m_cMsg.Fields[i].Name.Equals("urn:schemas:mailheader:ÿþ" + sHeader, StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (m_cMsg.Fields[i].Type == ADODB.DataTypeEnum.adEmpty)
                            break;
                        sValue = m_cMsg.Fields[i].Value.ToString();
                        break;
                    }
                }
            }
            return sValue;
        }

        /// <summary>
        /// Storage files and MIME files answer the same MsgData request from different sources.
        /// </summary>
        public string MsgGetData(MsgData nData)
        {
            if (m_bIsStorage)
                return MsgGetDataSTG(nData);
            return MsgGetDataMIME(nData);
        }
    
        /// <summary>
        /// Maps each MsgData value to a primary stream name and a fallback name. The fallback is
        /// used when the primary stream is missing or holds only the extra byte. From uses the
        /// address type to choose its source, Date reads a tagged record from the properties
        /// stream, and every other value is a plain Unicode stream.
        /// </summary>
        private string MsgGetDataSTG(MsgData nData)
        {
            string sStrName, sStrName2, sValue="";
            if (!m_bOpened)
                return "";
            switch (nData)
            {
                case MsgData.MsgSubject:
                    sStrName = "__substg1.0_0037001F";//PR_SUBJECT_W
                    sStrName2 = "";
                    break;
                case MsgData.MsgFrom:
                    sStrName = "__substg1.0_0065001F";//PR_SENT_REPRESENTING_EMAIL_ADDRESS_W
                    sStrName2 = "__substg1.0_0042001F";//PR_SENT_REPRESENTING_NAME_W
                    break;
                case MsgData.MsgSenderName:
                    //PT_UNICODE "__substg1.0_0042001F" PR_SENT_REPRESENTING_NAME_W
                    //PT_UNICODE "__substg1.0_0C1A001F" PR_SENDER_NAME_W
                    sStrName = "__substg1.0_0C1A001F";
                    sStrName2 = "__substg1.0_0042001F";
                    break;
                case MsgData.MsgTo:
                    // Type is evaluated again here, so task items report their delegate address
                    // instead of the display-to list.
                    if (Type == MsgType.MsgTask)
                    {
                        sStrName = "__substg1.0_3FFA001F";//PR_DELEGATE_EMAIL_ADDRESS_W
                        sStrName2 = "";
                    }
                    else
                    {
                        sStrName = "__substg1.0_0E04001F";//PR_DISPLAY_TO_W
                        sStrName2 = "__substg1.0_0044001F";//PR_RECEIVED_BY_NAME_W
                    }
                    break;
                case MsgData.MsgCC:
                    sStrName = "__substg1.0_0E03001F";//PR_DISPLAY_CC_W
                    sStrName2 = "";
                    break;
                case MsgData.MsgBody:
                    sStrName = "__substg1.0_1000001F";//PR_BODY_W
                    sStrName2 = "__substg1.0_1000001F";//PR_BODY_W
                    break;
                case MsgData.MsgID:
                    sStrName = "__substg1.0_1035001F";//PR_INTERNET_MESSAGE_ID_W
                    sStrName2 = "__substg1.0_1035001F";//PR_INTERNET_MESSAGE_ID_W
                    break;
                case MsgData.MsgDate:
                    // The date is found by tag inside this stream rather than as a stream of its
                    // own.
                    sStrName = "__properties_version1.0";
                    sStrName2 = "";
                    break;
                default:
                    sStrName = ""; sStrName2 = "";
                    break;
            }
            // MsgData values not listed in the switch leave both names empty and return "".
            if (!String.IsNullOrEmpty(sStrName))
            {
                int Index = 0;
                switch (nData)
                {
                    case MsgData.MsgFrom:
                        bool bIsExchange = false;
                        // The address type stream chooses the source. "EX" switches to the
                        // transport headers and extracts the From address from them; "SMTP" or any
                        // other value keeps the SMTP address stream. When the type stream is
                        // absent, the address stream chosen above stays.
                        Index = SearchStorage("__substg1.0_0064001F");
                        if (Index >= 0)
                        {
                            //Copy stream data removing the 0 terminator
                            byte[] bType = new byte[((strStgInfo)alSubStg[Index]).sContent.Length - 1];
                            Buffer.BlockCopy(((strStgInfo)alSubStg[Index]).sContent, 0, bType, 0, bType.Length);
                            string sType = Encoding.Unicode.GetString(bType);
                            switch (sType)
                            {
                                case "SMTP":
                                    sStrName = "__substg1.0_0065001F";
                                    break;
                                case "EX":
                                    sStrName = "__substg1.0_007D001F";
                                    bIsExchange = true;
                                    break;
                                default:
                                    sStrName = "__substg1.0_0065001F";
                                    break;
                                //message type not included in PR_SENT_REPRESENTING_ADDRTYPE_W
                            }
                        }
                        // When the chosen stream is missing or holds only the extra byte, the
                        // display name stream is used. The header parsing is then switched off,
                        // because that stream is a plain name.
                        Index = SearchStorage(sStrName);
                        if (Index < 0)
                            Index = SearchStorage(sStrName2);
                        else if (((strStgInfo)alSubStg[Index]).sContent.Length <= 1)//Only the 0 terminator
                        {
                            Index = SearchStorage(sStrName2);
                            bIsExchange = false;
                        }
                        if (Index >= 0)
                        {
                            //Copy stream data removing the 0 terminator
                            if (bIsExchange)
                            {
                                byte[] bValue = new byte[((strStgInfo)alSubStg[Index]).sContent.Length - 1];
                                Buffer.BlockCopy(((strStgInfo)alSubStg[Index]).sContent, 0, bValue, 0, bValue.Length);
                                string sValue2 = Encoding.Unicode.GetString(bValue);
                                // Within the first From: line, the greedy .* stops at the last <
                                // that has a closing >, so "From: Ann <a@x>" gives a@x. With no
                                // match, the result is "".
                                Match m = Regex.Match(sValue2, @"From:.*<(?<email>.*?)>");
                                sValue = m.Groups["email"].ToString();//On some type of value not included in 007D ("From: random title" member)
                            }
                            else
                            {
                                byte[] bValue = new byte[((strStgInfo)alSubStg[Index]).sContent.Length - 1];
                                Buffer.BlockCopy(((strStgInfo)alSubStg[Index]).sContent, 0, bValue, 0, bValue.Length);
                                sValue = Encoding.Unicode.GetString(bValue);
                            }
                        }
                        break;
                    case MsgData.MsgDate:
                        // Uses the same 16-byte record layout as SearchProperty but without the
                        // 8-byte skip. The 8 value bytes of the first record tagged 0x00390040 are
                        // read as a FILETIME.
                        Index = SearchStorage(sStrName);
                        if (Index < 0)
                            break;
                        byte[] sStgContent = ((strStgInfo)alSubStg[Index]).sContent;
                        char[] sdata = Encoding.Unicode.GetChars(sStgContent);
                        int j = Buffer.ByteLength(sdata) - 2;
                        if (j <= 0)
                            break;
                        // As in SearchProperty, j = 40 gives 3 rows, and the last row is padded
                        // with zeros.
                        long nChunk = ((long)Math.Ceiling(((double)j) / 16));
                        byte[,] arrB = new byte[nChunk, 16];
                        long k = 0;
                        for (; k < nChunk - 1; k++)
                        {
                            long c = 0;
                            for (; c < 16; c++)
                                arrB[k, c] = sStgContent[k * 16 + c];
                        }
                        k = (nChunk - 1) * 16;
                        for (; k < j; k++)
                            arrB[nChunk - 1, k - (nChunk - 1) * 16] = sStgContent[k];

                        k = 0;
                        for (; k < nChunk; k++)
                        {
                            byte[] b = new byte[4];
                            long c = 0;
                            for (; c < 4; c++)
                                b[c] = arrB[k, c];
                            Int64 nProp = BitConverter.ToInt32(b, 0);
                            if (nProp == 0x00390040)//Found
                            {
                                byte[] arrDelivery = new byte[8];
                                c = 0;
                                for (; c < 8; c++)
                                    arrDelivery[c] = arrB[k, c + 8];
                                // FromFileTime converts to local time, and "s" formats it as
                                // yyyy-MM-ddTHH:mm:ss.
                                sValue = DateTime.FromFileTime(BitConverter.ToInt64(arrDelivery, 0)).ToString("s");
                                break;
                            }
                        }
                        break;
                    default:
                        Index = SearchStorage(sStrName);
                        if (Index < 0)
                            Index = SearchStorage(sStrName2);
                        else if (((strStgInfo)alSubStg[Index]).sContent.Length <= 1)//Only the 0 terminator
                            Index = SearchStorage(sStrName2);
                        if (Index >= 0)
                        {
                            //Copy stream data removing the 0 terminator
                            byte[] bValue = new byte[((strStgInfo)alSubStg[Index]).sContent.Length - 1];
                            Buffer.BlockCopy(((strStgInfo)alSubStg[Index]).sContent, 0, bValue, 0, bValue.Length);
                            // Embedded NUL characters, such as a UTF-16 terminator stored in the
                            // stream, are removed from the result.
                            sValue = Encoding.Unicode.GetString(bValue).Replace("\0", "");
                        }
                        break;
                }

            }
            return sValue;
        }

        /// <summary>
        /// Reads CDO message properties, falling back to raw headers where a property is empty.
        /// Returns "" when nothing is open, and removes NUL characters from every result.
        /// </summary>
        private string MsgGetDataMIME(MsgData nData)
        {
            string sValue = "";
            if (m_bOpened)
            {
                switch (nData)
                {
                    case MsgData.MsgFrom:
                        sValue = m_cMsg.From;
                        if (sValue.Length == 0)
                            sValue = MsgGetHeader("from");
                        if(sValue.Length!=0)
                        {
                            // Keeps only the text inside the last angle brackets, so "Ann <a@x>"
                            // gives a@x, while an address written without brackets gives "".
                            Match m = Regex.Match(sValue, @".*<(?<email>.*?)>");
                            sValue = m.Groups["email"].ToString();
                        }
                        break;
                    case MsgData.MsgSenderName:
                        sValue = m_cMsg.From;
                        if (sValue.Length == 0)
                            sValue = MsgGetHeader("from");
                        if (sValue.Length != 0)
                        {
                            // Keeps the text before <, with quotes and trailing spaces removed, so
                            // "\"Ann Lee\" <a@x>" gives Ann Lee.
                            Match m = Regex.Match(sValue, @"[""]?(?<name>.*?)[""]?[\s]*<(?<email>.*?)>");
                            sValue = m.Groups["name"].ToString();
                        }
                        break;
                    case MsgData.MsgTo:
                        sValue = m_cMsg.To;
                        break;
                    case MsgData.MsgSubject:
                        sValue = m_cMsg.Subject;
                        break;
                    case MsgData.MsgCC:
                        sValue = m_cMsg.CC;
                        break;
                    case MsgData.MsgDate:
                        // A SentOn whose OLE date is zero counts as unset. The Date header is then
                        // parsed with DateTime.TryParse, and text that cannot be parsed yields "".
                        if (m_cMsg.SentOn.ToOADate() != 0)
                            sValue = m_cMsg.SentOn.ToString("s");
                        else
                        {
                            Regex r = new Regex(@"^Date: (?<date>.*?)$", RegexOptions.Multiline);
                            Match m = r.Match(m_sInternetHeaders);
                            sValue = m.Groups["date"].Value;
                            DateTime d;
                            if (DateTime.TryParse(sValue, out d))
                                sValue = d.ToString("s");
                            else
                                sValue = "";
                        }
                        break;
                    case MsgData.MsgID:
                        sValue = MsgGetHeader("message-id");
                        break;
                    case MsgData.MsgBody:
                        sValue = m_cMsg.TextBody;
                        break;
                }
                sValue= sValue.Replace("\0", "");
            }
            return sValue;
        }

        public int AttachmentCount
        {
            get
            {
                if (alAttachments == null)
                    return 0;
                return alAttachments.Count;
            }
        }

        /// <summary>
        /// Uses the culture-sensitive CompareTo and returns the index of the first attachment whose
        /// name matches, or -1.
        /// </summary>
        public int AttachmentFind(string sAttName)
        {
            int Index = -1;
            if (alAttachments != null)
            {
                for (int i = 0; i < alAttachments.Count; i++)
                {
                    if(((strAttachment)alAttachments[i]).sName.CompareTo(sAttName)==0)
                    {
                        Index = i;
                        break;
                    }
                }
            }
            return Index;
        }

        /// <summary>
        /// An index at or beyond the count returns "".
        /// </summary>
        public string AttachmentName(int i)
        {
            if (alAttachments == null)
                return "";
            if (i >= alAttachments.Count)
                return "";
            return ((strAttachment)alAttachments[i]).sName;
        }

        /// <summary>
        /// Creates or overwrites the target file. Unlike AttachmentSaveByName, I/O exceptions here
        /// are not caught and reach the caller.
        /// </summary>
        public bool AttachmentSave(int i, string sPath)
        {
            bool bRes = false;
            if (alAttachments != null)
            {
                if (i < alAttachments.Count)
                {
                    // The using block disposes the writer, and with it the file stream, even when
                    // the write throws.
                    using (System.IO.BinaryWriter writer = new System.IO.BinaryWriter(System.IO.File.Open(sPath, System.IO.FileMode.Create, System.IO.FileAccess.Write)))
                        writer.Write(((strAttachment)alAttachments[i]).sContent);
                    bRes = true;
                }
            }
            return bRes;
        }

        /// <summary>
        /// Saves the first attachment with this name. Any exception from opening or writing is
        /// printed to the console and returns false.
        /// </summary>
        public bool AttachmentSaveByName(string sName, string sPath)
        {
            bool bRes = false;
            int i = AttachmentFind(sName);
            bRes = (i != -1);
            if (bRes)
                bRes = (alAttachments != null && i < alAttachments.Count);
            if (bRes)
            {
                // Starting from BinaryWriter.Null means the finally block can close the writer
                // even when File.Open fails.
                System.IO.BinaryWriter writer = System.IO.BinaryWriter.Null;
                try
                {
                    writer = new System.IO.BinaryWriter(System.IO.File.Open(sPath, System.IO.FileMode.Create, System.IO.FileAccess.Write));
                    writer.Write(((strAttachment)alAttachments[i]).sContent);
                }
                catch(Exception ex)
                {
                    Console.Write(ex.StackTrace);
                    bRes = false;
                }
                finally
                { 
                    if (writer != null)
                        writer.Close();
                }
            }
            return bRes;
        }

        /// <summary>
        /// Builds a new array on each call. Index n here and in RecipNames describes the same
        /// recipient.
        /// </summary>
        public string[] RecipAddresses
        {
            get{return (string[])alDestAddr.ToArray(typeof(string));}
        }
        
        public string[] RecipNames
        {
            get{return (string[])alDestName.ToArray(typeof(string));}
        }
        
        public string MsgFullPath
        {
            get { return m_sFullPath; }
        }

        /// <summary>
        /// Recursively splits MIME text found in attachment data. text/plain and
        /// multipart/alternative parts are ignored, and signed or mixed parts are split on their
        /// boundary, with each part after the preamble parsed again. Any other part that names a
        /// file is decoded according to its transfer encoding and added to alAttachments.
        /// </summary>
        private void ParseMultiPartContent(string sContent)
        {
            // Only the first Content-Type line counts, and it must have ";" and whitespace after
            // the type on the same line. Without parameters the type is "", and the text is
            // handled as a single part.
            Match mContentType = Regex.Match(sContent, @"^Content-Type: (.*?);\s", RegexOptions.Multiline);
            string sContentType = mContentType.Groups[1].Value;//Content-Type
            //Eml messages can have three different multipart/xxxx content-types
            //in which varied information could be stored.
            // multipart/mixed- Separate content parts
            // multipart/signed - control information for digital signatures
            // multipart/alternative- given as the same message in two or more versions

            if (sContentType.Equals("text/plain"))
                return;

            Match mBoundary;
            string boundary;
            Regex rContents;
            string[] vElements,vRemoveTrailer;
            Regex rTrailer;
            int i;
            if (sContentType.Equals("multipart/signed") || sContentType.Equals("multipart/mixed"))
            {
                // Get boundary
                mBoundary = Regex.Match(sContent, @"boundary=""(.*?)""");
                boundary = mBoundary.Groups[1].Value;
                // Splits on "--boundary" followed by an optional "-" and CRLF. Element 0 holds the
                // preamble before the first boundary. The closing "--boundary--" is not split off
                // here, because a second "-" cannot be followed directly by CRLF.
                rContents = new Regex(@"--" + Regex.Escape(boundary) + @"[--]{0,1}\r\n");
                vElements = rContents.Split(sContent);
                // Remove trailer of last element
                rTrailer = new Regex(@"\r\n\r\n--" + Regex.Escape(boundary) + @"--");
                vRemoveTrailer = rTrailer.Split(vElements[vElements.Length - 1]);
                vElements[vElements.Length - 1] = vRemoveTrailer[0];

                //first element nothing in there
                for (i = 1; i < vElements.Length; i++)
                {   // Parsing each part recursively
                    ParseMultiPartContent(vElements[i]);
                }
                return;
            }
            if (sContentType.Equals("multipart/alternative"))
                return;
            // vContent[0] is the part's header block, and vContent[1] is the text after it up to
            // the next blank line.
            Regex r1 = new Regex(@"\r\n\r\n");
            string[] vContent = r1.Split(sContent);
            bool isMessageRFC822 = sContentType.Equals("message/rfc822");

            // Accepts both filename= and filename*= forms, taking a quoted value up to its
            // matching quote or an unquoted value up to ";" or a newline. Quotes are kept here and
            // removed when the attachment is built, so filename="a.txt" yields "\"a.txt\"".
            Match filenameLine = Regex.Match(vContent[0], @"filename[^;=\n]*=((['""]).*?\2|[^;\n]*)");
            string filename = filenameLine.Groups[1].Value;
            
            if (filename.Length != 0)
            {
                // The charset affects only the branch for encodings other than base64 and
                // quoted-printable. Charsets not listed here keep Encoding.Default.
                Match charsetLine = Regex.Match(vContent[0], @"charset=([\w-]*)");
                string charset = charsetLine.Groups[1].Value;
                Encoding encoding = System.Text.Encoding.Default;//ansi
                switch (charset.ToLower())
                {
                    case "ascii":
                        encoding = System.Text.Encoding.ASCII;
                        break;
                    case "unicode":
                        encoding = System.Text.Encoding.Unicode;
                        break;
                    case "utf-7":
                        encoding = System.Text.Encoding.UTF7;
                        break;
                    case "utf-8":
                        encoding = System.Text.Encoding.UTF8;
                        break;
                }

                // The transfer encoding is lowercased, so "Base64" and "base64" select the same
                // branch.
                Match tEncoding = Regex.Match(vContent[0], @"Content-Transfer-Encoding: ([\w-]+)");
                string trfEncoding = tEncoding.Groups[1].Value.ToLower();
                byte[] decodedBytes = new byte[0];
                switch (trfEncoding)
                {
                    case "base64":
                        // Text that is not valid base64 throws here. Thrown from a storage scan,
                        // the exception is caught in MsgGetStorageData and ends the scan of that
                        // storage.
                        decodedBytes = Convert.FromBase64String(vContent[1]);
                        break;
                    case "quoted-printable":
                        // decode byte array appropriately if it is evaluated
                        string decodClear = "";
                        // For message/rfc822, the part is split only at its first blank line, so
                        // the whole embedded message after the part header is decoded, not just
                        // one block.
                        if (isMessageRFC822)
                        {
                            string[] vHeaderAndBody = r1.Split(sContent, 2);
                            // "=41" becomes 'A', and a soft line break "=\r\n" is removed, so each
                            // resulting character carries one byte value from 0 to 255.
                            decodClear = Regex.Replace(vHeaderAndBody[1], @"=([0-9a-fA-F]{2})|=\r\n", delegate (Match m)
                            {
                                if (!m.Groups[1].Success) // Handle soft line break: =\r\n
                                    return "";
                                // Decode hexadecimal word
                                return Convert.ToChar(Convert.ToInt32(m.Groups[1].Value, 16)).ToString();
                            });
                        }
                        else
                        {
                            decodClear = Regex.Replace(vContent[1], @"=([0-9a-fA-F]{2})|=\r\n", delegate (Match m)
                            {
                                if (!m.Groups[1].Success) // Handle soft line break: =\r\n
                                    return "";
                                // Decode hexadecimal word
                                return Convert.ToChar(Convert.ToInt32(m.Groups[1].Value, 16)).ToString();
                            });
                        }
                        if (decodClear.Length == 0)
                            break;
                        // ISO-8859-1 maps characters 0 to 255 one-to-one onto bytes, so "=E9"
                        // decodes to U+00E9 and then back to the byte 0xE9.
                        decodedBytes = Encoding.GetEncoding("iso-8859-1").GetBytes(decodClear);//Each char holds one decoded byte
                        break;
                    default:
                        // Encodings other than base64 and quoted-printable are turned back into
                        // bytes with the charset's encoding, and an empty rfc822 body produces no
                        // bytes.
                        if (isMessageRFC822)
                        {
                            string[] vHeaderAndBody = r1.Split(sContent, 2);
                            if (vHeaderAndBody[1].Length != 0)
                                decodedBytes = encoding.GetBytes(vHeaderAndBody[1]);
                        }
                        else
                            decodedBytes = encoding.GetBytes(vContent[1]);
                        break;
                }
                //Get decoded Data
                if (decodedBytes.Length != 0)
                {
                    //Create a strAttachment object and add it to the strAttachment list
                    strAttachment attach = new strAttachment();
                    // Only non-empty decoded data reaches this point, and the attachment size is
                    // the decoded byte count. The name loses one leading and one trailing quote,
                    // as in AddAttachment.
                    attach.nSize = decodedBytes.Length;
                    attach.sName = Regex.Replace(filename, // string to search in, works like String.Trim(chars);
                        "^\"|\\\"$",
                        delegate(Match match) 
                        {
                           return match.Value.Replace("\"", string.Empty);
                        });
                    attach.sContent = new byte[attach.nSize];
                    Buffer.BlockCopy(decodedBytes, 0, attach.sContent, 0, attach.nSize);
                    alAttachments.Add(attach);
                }
            }
        }
    }
}
