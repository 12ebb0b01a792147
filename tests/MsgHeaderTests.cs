/*
 * Exercises MsgHeader on fixture files. One group checks each public feature on both a .msg and an
 * .eml, and the other checks branches such as failed opens, a missing date and attachments nested
 * in a MIME attachment. Each test uses the single m_cMsg instance: Open asserts success and
 * returns that same instance, and Dispose closes it and deletes every file Fixture handed out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace MsgHeader.Tests
{
    /// <summary>
    /// One test for each feature, on a .msg (through the OLE32 stand-in) and an .eml (through the CDO and
    /// ADO stand-ins), then the branches the features rest on.
    /// </summary>
    public class MsgHeaderTests : IDisposable
    {
        private readonly MsgHeader m_cMsg = new MsgHeader();

        /// <summary>
        /// xUnit calls this after each test, since it builds a new instance for every test.
        /// Clearing Made keeps the next test from deleting these files again.
        /// </summary>
        public void Dispose()
        {
            m_cMsg.MsgClose();
            foreach (string sPath in Fixture.Made)
                File.Delete(sPath);
            Fixture.Made.Clear();
        }

        private MsgHeader Open(string sPath)
        {
            Assert.True(m_cMsg.MsgOpen(sPath));
            return m_cMsg;
        }

        /// <summary>
        /// Saves into a fresh temporary path, asserts success, and returns the file's bytes as
        /// dash-separated hex, so the bytes 0x89, 0x50 would read as "89-50".
        /// </summary>
        private static string Saved(Func<string, bool> fSave)
        {
            string sPath = Fixture.NewPath(".bin");
            Assert.True(fSave(sPath));
            return BitConverter.ToString(File.ReadAllBytes(sPath));
        }

        #region Jobs

        [Fact]
        public void MsgGetData_ReadsTheFields()
        {
            // The expected date is local time in the sortable "s" pattern, so the expectation
            // holds in whatever time zone the tests run.
            string sDate = Fixture.Sent.ToLocalTime().ToString("s");
            var cMsg = Open(Fixture.WriteMsg());
            // Values are compared in the order Enum.GetValues gives, which is by underlying value.
            Assert.Equal(new[] { "Quarterly report", "alice@example.com", "Alice Sender", "Bob", "Carol", sDate, "<id1@example.com>", "Hello Bob." },
                Enum.GetValues(typeof(MsgData)).Cast<MsgData>().Select(cMsg.MsgGetData));

            cMsg = Open(Fixture.WriteEml());
            // For the .eml, To and Cc come back as formatted address lists with the name quoted,
            // even though the Cc header writes it bare. The .msg gives display names alone.
            Assert.Equal(new[] { "Quarterly report", "alice@example.com", "Alice Sender", "\"Bob\" <bob@example.com>", "\"Carol\" <carol@example.com>", sDate, "<id1@example.com>", "Hello Bob." },
                Enum.GetValues(typeof(MsgData)).Cast<MsgData>().Select(cMsg.MsgGetData));
        }

        [Fact]
        public void MsgGetHeader_ReadsAHeaderByName()
        {
            // The .msg header is found in the transport header text, and an absent header gives an
            // empty string.
            Assert.Equal("Fixture 1.0", Open(Fixture.WriteMsg()).MsgGetHeader("X-Mailer"));
            Assert.Equal("", m_cMsg.MsgGetHeader("X-None"));

            // Lower-case names still find the .eml headers, and a header with an empty value reads
            // the same as an absent one.
            Assert.Equal("Quarterly report", Open(Fixture.WriteEml()).MsgGetHeader("subject"));
            Assert.Equal("", m_cMsg.MsgGetHeader("x-empty"));
            Assert.Equal("", m_cMsg.MsgGetHeader("x-none"));
        }

        [Fact]
        public void Recipients_ListAddressesAndNames()
        {
            foreach (string sPath in new[] { Fixture.WriteMsg(), Fixture.WriteEml() })
            {
                Open(sPath);
                Assert.Equal(new[] { "bob@example.com", "carol@example.com" }, m_cMsg.RecipAddresses);
                Assert.Equal(new[] { "Bob", "Carol" }, m_cMsg.RecipNames);
            }
        }

        [Fact]
        public void Attachments_AreListedFoundAndSavedWhole()
        {
            string sData = BitConverter.ToString(Fixture.Data);
            foreach (string sPath in new[] { Fixture.WriteMsg(), Fixture.WriteEml() })
            {
                var cMsg = Open(sPath);
                // Both formats report one attachment, because logo.png in the .msg is not counted,
                // as the check after the loop confirms.
                Assert.Equal(1, cMsg.AttachmentCount);
                Assert.Equal("data.bin", cMsg.AttachmentName(0));
                Assert.Equal(0, cMsg.AttachmentFind("data.bin"));
                Assert.Equal(sData, Saved(s => cMsg.AttachmentSave(0, s)));
                Assert.Equal(sData, Saved(s => cMsg.AttachmentSaveByName("data.bin", s)));
                Assert.Equal(-1, cMsg.AttachmentFind("none.txt"));
                // A missing name, and a target folder that does not exist, both make the save
                // return false. NewPath("") yields a directory path that nothing creates.
                Assert.False(cMsg.AttachmentSaveByName("none.txt", Fixture.NewPath(".bin")));
                Assert.False(cMsg.AttachmentSaveByName("data.bin", Path.Combine(Fixture.NewPath(""), "data.bin")));
            }
            // logo.png is rendered in the body (attRenderedInBody), so it is no attachment to save.
            Assert.Equal(-1, Open(Fixture.WriteMsg()).AttachmentFind("logo.png"));
        }

        [Fact]
        public void StgProp_BrowsesTheRawItems()
        {
            var cMsg = Open(Fixture.WriteMsg());
            // nLevel is 0 for root entries, including recipient storages, and 1 for streams inside
            // them.
            var aItems = cMsg.StgProp.Cast<strStgInfo>().ToList();
            Assert.Equal(aItems.Count, cMsg.StgCount);
            Assert.Contains(aItems, o => o.sName == "__recip_version1.0_#00000001" && o.nLevel == 0);
            Assert.Contains(aItems, o => o.sName == "__substg1.0_3003001F" && o.nLevel == 1);
            int nSubject = aItems.FindIndex(o => o.sName == "__substg1.0_0037001F");
            Assert.Equal("Quarterly report", cMsg.MsgGetContent("__substg1.0_0037001F"));
            Assert.Equal("Quarterly report", cMsg.MsgGetContent(nSubject));
            // An unknown stream name and an index one past the end both give the same not-present
            // text.
            Assert.Equal("<Elemento non presente>", cMsg.MsgGetContent("__substg1.0_FFFF001F"));
            Assert.Equal("<Elemento non presente>", cMsg.MsgGetContent(aItems.Count));

            cMsg = Open(Fixture.WriteEml());
            // An .eml exposes a single item, its text part, named by media type and sized by the
            // body's length. Its content by name is empty.
            strStgInfo cText = Assert.Single(cMsg.StgProp.Cast<strStgInfo>());
            Assert.Equal("text/plain", cText.sName);
            Assert.Equal("Hello Bob.".Length, cText.nSize);
            Assert.Equal("", cMsg.MsgGetContent("text/plain"));
        }

        [Theory]
        [InlineData("IPM.Note", MsgType.MsgEMail)]
        [InlineData("REPORT.IPM.Note.NDR", MsgType.MsgReport)]
        [InlineData("IPM.Task", MsgType.MsgTask)]
        [InlineData("IPM.TaskRequest", MsgType.MsgTaskReq)]
        [InlineData("IPM.TaskRequest.Accept", MsgType.MsgTaskAcc)]
        [InlineData("IPM.Contact", MsgType.MsgInvalid)]
        public void Type_TellsTheKindOfAMsg(string sClass, MsgType nType)
        {
            // Only the message class changes between cases, and IPM.Contact shows that a class
            // outside the listed kinds yields MsgInvalid.
            Assert.Equal(nType, Open(Fixture.WriteMsg(new Dictionary<string, object> { { "__substg1.0_001A001F", sClass } })).Type);
        }

        [Fact]
        public void Type_OfAnEmlIsEMailAndInvalidWhenClosed()
        {
            Assert.Equal(MsgType.MsgEMail, Open(Fixture.WriteEml()).Type);
            m_cMsg.MsgClose();
            Assert.Equal(MsgType.MsgInvalid, m_cMsg.Type);
        }

        [Fact]
        public void MsgClose_ForgetsTheMessageAndItsPath()
        {
            foreach (string sPath in new[] { Fixture.WriteMsg(), Fixture.WriteEml() })
            {
                Assert.Equal(sPath, Open(sPath).MsgFullPath);
                m_cMsg.MsgClose();
                Assert.Equal("", m_cMsg.MsgFullPath);
                Assert.Equal("", m_cMsg.MsgGetData(MsgData.MsgSubject));
                // Summing the three counts checks in one assert that attachments, items and
                // recipients are all emptied.
                Assert.Equal(0, m_cMsg.AttachmentCount + m_cMsg.StgCount + m_cMsg.RecipAddresses.Length);
            }
        }

        #endregion

        #region Branches

        [Fact]
        public void MsgOpen_IsFalseForNoMessage()
        {
            string sText = Fixture.NewPath(".txt"), sBroken = Fixture.NewPath(".msg");
            File.WriteAllText(sText, "no headers here");
            // sBroken is only ten bytes, too short for a complete .msg, and the first path passed
            // to MsgOpen is never written.
            File.WriteAllBytes(sBroken, new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1, 0, 0 });
            Assert.False(m_cMsg.MsgOpen(Fixture.NewPath(".msg")));
            Assert.False(m_cMsg.MsgOpen(sText));
            Assert.False(m_cMsg.MsgOpen(sBroken));
            // Failed opens leave the instance with no message.
            Assert.Equal(MsgType.MsgInvalid, m_cMsg.Type);
        }

        [Fact]
        public void MsgFrom_OfAnExchangeSenderComesFromTheTransportHeaders()
        {
            // A sender address type other than SMTP makes the From value come from the From line
            // of the transport headers.
            var cMsg = Open(Fixture.WriteMsg(new Dictionary<string, object>
            {
                { "__substg1.0_0064001F", "EX" },
                { "__substg1.0_0065001F", "/O=EXAMPLE/CN=ALICE" },
                { "__substg1.0_007D001F", "From: Alice Sender <alice@example.com>\r\n" },
            }));
            Assert.Equal("alice@example.com", cMsg.MsgGetData(MsgData.MsgFrom));
        }

        [Fact]
        public void MsgDate_IsEmptyWithoutASubmitTime()
        {
            // A property stream with one row has no submit time, so the date is empty rather than
            // a default date.
            var cMsg = Open(Fixture.WriteMsg(new Dictionary<string, object> { { "__properties_version1.0", Fixture.Props(32, 0x0E070003, 1) } }));
            Assert.Equal("", cMsg.MsgGetData(MsgData.MsgDate));
        }

        [Fact]
        public void Recipients_OfAnEmlToUndisclosedRecipientsAreTheBcc()
        {
            // The To header is an empty group, so the recipients are the Cc address and then the
            // Bcc address.
            Open(Fixture.WriteEml("To: undisclosed-recipients:;\r\nBcc: \"Dan\" <dan@example.com>\r\n"));
            Assert.Equal(new[] { "carol@example.com", "dan@example.com" }, m_cMsg.RecipAddresses);
        }

        [Fact]
        public void Attachments_OfAMsgIncludeThoseInsideAMimeAttachment()
        {
            // The boundary holds characters that a regex reads as syntax; notes.csv is UTF-8 in quoted-printable.
            string sMime = "Content-Type: multipart/mixed; boundary=\"=_YY+(1)\"\r\n\r\n" +
                "--=_YY+(1)\r\nContent-Type: application/octet-stream; name=\"inner.txt\"\r\n" +
                "Content-Disposition: attachment; filename=\"inner.txt\"\r\n" +
                "Content-Transfer-Encoding: base64\r\n\r\n" + Convert.ToBase64String(Fixture.Data) + "\r\n" +
                "--=_YY+(1)\r\nContent-Type: text/csv; charset=utf-8; name=\"notes.csv\"\r\n" +
                "Content-Disposition: attachment; filename=\"notes.csv\"\r\n" +
                "Content-Transfer-Encoding: quoted-printable\r\n\r\ncaf=C3=A9\r\n" +
                "--=_YY+(1)\r\nContent-Type: text/plain; charset=us-ascii\r\n\r\nsigned text\r\n\r\n--=_YY+(1)--\r\n";
            var cMsg = Open(Fixture.WriteMsg(new Dictionary<string, object>
            {
                { "__attach_version1.0_#00000000/__substg1.0_3707001F", "smime.p7m" },
                { "__attach_version1.0_#00000000/__substg1.0_37010102", System.Text.Encoding.ASCII.GetBytes(sMime) },
            }));
            // Parts inside the MIME attachment come first, in MIME order, followed by the
            // attachment itself. The plain-text part has no file name and is not listed.
            Assert.Equal(new[] { "inner.txt", "notes.csv", "smime.p7m" }, Enumerable.Range(0, cMsg.AttachmentCount).Select(cMsg.AttachmentName));
            Assert.Equal(BitConverter.ToString(Fixture.Data), Saved(s => cMsg.AttachmentSaveByName("inner.txt", s)));
            // Saving decodes the quoted-printable body, so the expected bytes are the UTF-8 text
            // followed by its line break.
            Assert.Equal(BitConverter.ToString(System.Text.Encoding.UTF8.GetBytes("caf\u00e9\r\n")), Saved(s => cMsg.AttachmentSaveByName("notes.csv", s)));
        }

        #endregion
    }
}
