/*
 * Builds the message files the tests open and records every temporary path it hands out, so the
 * tests can delete them. WriteMsg writes a compound file of named streams, where slash-separated
 * keys name the storage that holds each stream, and a test may add or replace entries. WriteEml
 * writes the same e-mail as MIME text with replaceable leading headers. Both take their paths from
 * NewPath and share the Sent time and the Data bytes the tests compare against.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using OpenMcdf;

namespace MsgHeader.Tests
{
    /// <summary>
    /// Writes the messages the tests open: a .msg through OpenMcdf, laid out as Outlook lays it
    /// out, and .eml text.
    /// </summary>
    static class Fixture
    {
        /// <summary>
        /// This is the submit time written into the .msg property stream. WriteEml's Date header
        /// gives the same instant in UTC, so one local-time string is expected from both formats.
        /// </summary>
        public static readonly DateTime Sent = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc);
        public static readonly byte[] Data = { 0, 1, 2, 3, 0xFF, 0x0D, 0x0A };

        /// <summary>
        /// The list is shared by all tests, and the test class's Dispose deletes each path and
        /// clears it, even for paths whose file was never written.
        /// </summary>
        public static readonly List<string> Made = new List<string>();

        public static string NewPath(string sExt)
        {
            string sPath = Path.Combine(Path.GetTempPath(), "MsgHeaderTests-" + Guid.NewGuid().ToString("N") + sExt);
            Made.Add(sPath);
            return sPath;
        }

        /// <summary>
        /// A property stream: nHeader reserved bytes, then a 16-byte row per (tag, value).
        /// </summary>
        public static byte[] Props(int nHeader, params long[] aTagValues)
        {
            // Rows start at nHeader + i * 8 because i steps by two. For example, Props(32, t1, v1,
            // t2, v2, t3, v3) is 32 + 3 * 16 = 80 bytes, with rows at 32, 48 and 64. Each tag
            // fills a row's first four bytes, bytes 4 to 7 stay zero, and the value fills the last
            // eight. Arguments must come in pairs.
            byte[] aProps = new byte[nHeader + aTagValues.Length / 2 * 16];
            for (int i = 0; i < aTagValues.Length; i += 2)
            {
                BitConverter.GetBytes((uint)aTagValues[i]).CopyTo(aProps, nHeader + i * 8);
                BitConverter.GetBytes(aTagValues[i + 1]).CopyTo(aProps, nHeader + i * 8 + 8);
            }
            return aProps;
        }

        /// <summary>
        /// The e-mail every test reads: two recipients, a listed and a hidden attachment. The
        /// date is the last row of its property stream. Entries may add to it or replace it.
        /// </summary>
        public static string WriteMsg(Dictionary<string, object> cEntries = null)
        {
            var cMsg = new Dictionary<string, object>
            {
                { "__substg1.0_001A001F", "IPM.Note" },
                { "__substg1.0_0037001F", "Quarterly report" },
                { "__substg1.0_0C1A001F", "Alice Sender" },
                { "__substg1.0_0064001F", "SMTP" },
                { "__substg1.0_0065001F", "alice@example.com" },
                { "__substg1.0_0E04001F", "Bob" },
                { "__substg1.0_0E03001F", "Carol" },
                { "__substg1.0_1000001F", "Hello Bob." },
                { "__substg1.0_1035001F", "<id1@example.com>" },
                { "__substg1.0_007D001F", "Received: from mx.example.com\r\nX-Mailer: Fixture 1.0\r\n" },
                { "__properties_version1.0", Props(32, 0x0E070003, 1, 0x0E080003, 100, 0x00390040, Sent.ToFileTimeUtc()) },
                { "__recip_version1.0_#00000000/__substg1.0_3001001F", "Bob" },
                { "__recip_version1.0_#00000000/__substg1.0_39FE001F", "bob@example.com" },
                { "__recip_version1.0_#00000001/__substg1.0_3001001F", "Carol" },
                { "__recip_version1.0_#00000001/__substg1.0_3003001F", "carol@example.com" },
                { "__attach_version1.0_#00000000/__substg1.0_3707001F", "data.bin" },
                { "__attach_version1.0_#00000000/__substg1.0_37010102", Data },
                { "__attach_version1.0_#00000000/__properties_version1.0", Props(8, 0x37140003, 0) },
                { "__attach_version1.0_#00000001/__substg1.0_3707001F", "logo.png" },
                { "__attach_version1.0_#00000001/__substg1.0_37010102", new byte[] { 0x89, 0x50 } },
                { "__attach_version1.0_#00000001/__properties_version1.0", Props(8, 0x37140003, 4) },
            };
            // A caller's entry overwrites the default with the same key or adds a new stream, so a
            // test changes only what it names.
            if (cEntries != null)
                foreach (var cEntry in cEntries)
                    cMsg[cEntry.Key] = cEntry.Value;

            string sPath = NewPath(".msg");
            using (RootStorage cRoot = RootStorage.Create(sPath))
                foreach (var cEntry in cMsg)
                {
                    string[] aNames = cEntry.Key.Split('/');
                    Storage cStg = cRoot;
                    // Every name but the last is a storage. An existing storage is reopened
                    // because several keys share one recipient or attachment storage.
                    for (int i = 0; i < aNames.Length - 1; i++)
                        cStg = cStg.ContainsEntry(aNames[i]) ? cStg.OpenStorage(aNames[i]) : cStg.CreateStorage(aNames[i]);
                    // Byte arrays are written as they are, and strings as UTF-16 bytes with no
                    // terminator.
                    byte[] aData = cEntry.Value as byte[] ?? Encoding.Unicode.GetBytes((string)cEntry.Value);
                    using (CfbStream cStream = cStg.CreateStream(aNames[aNames.Length - 1]))
                        cStream.Write(aData, 0, aData.Length);
                }
            return sPath;
        }

        /// <summary>
        /// The same e-mail as MIME, with headers given first when sHeaders names them.
        /// </summary>
        public static string WriteEml(string sHeaders = "To: \"Bob\" <bob@example.com>\r\n")
        {
            string sPath = NewPath(".eml");
            // sHeaders precedes the fixed headers, so a test can swap the default To line for
            // other recipient headers. X-Empty has an empty value, and the only attachment is Data
            // in base64.
            File.WriteAllText(sPath, sHeaders +
                "From: \"Alice Sender\" <alice@example.com>\r\n" +
                "Cc: Carol <carol@example.com>\r\n" +
                "Subject: Quarterly report\r\n" +
                "Date: Wed, 04 Mar 2026 05:06:07 +0000\r\n" +
                "Message-ID: <id1@example.com>\r\n" +
                "X-Empty:\r\n" +
                "MIME-Version: 1.0\r\n" +
                "Content-Type: multipart/mixed; boundary=\"XX\"\r\n\r\n" +
                "--XX\r\nContent-Type: text/plain; charset=utf-8\r\n\r\nHello Bob.\r\n" +
                "--XX\r\nContent-Type: application/octet-stream; name=\"data.bin\"\r\n" +
                "Content-Disposition: attachment; filename=\"data.bin\"\r\n" +
                "Content-Transfer-Encoding: base64\r\n\r\n" + Convert.ToBase64String(Data) + "\r\n" +
                "--XX--\r\n");
            return sPath;
        }
    }
}
