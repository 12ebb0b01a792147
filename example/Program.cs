/*
 * Opens the message file named first, passing MsgOpen its absolute path. It prints the type, each
 * MsgData field, the recipients and the attachment names, and saves each attachment into the
 * optional second folder. It then closes the message before exit. The exit code is 2 when no
 * argument is given, 1 when MsgOpen fails, and 0 otherwise.
 */
using System;
using System.IO;

namespace MsgHeaderExample
{
    /// <summary>
    /// Opens the .msg or .eml file given, prints its kind, fields, recipients and attachment
    /// names, and saves the attachments into the folder given second, if any.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: mono MsgHeaderExample.exe MESSAGE.msg|MESSAGE.eml [FOLDER]");
                return 2;
            }
            MsgHeader.MsgHeader cMsg = new MsgHeader.MsgHeader();
            if (!cMsg.MsgOpen(Path.GetFullPath(args[0])))
            {
                Console.Error.WriteLine(args[0] + ": no such file, or not a message that MsgHeader can open");
                return 1;
            }
            Console.WriteLine("Type: " + cMsg.Type);
            foreach (MsgHeader.MsgData nData in Enum.GetValues(typeof(MsgHeader.MsgData)))
                Console.WriteLine(nData + ": " + cMsg.MsgGetData(nData));
            // Names are indexed by the address index, so the two arrays are read as parallel lists
            // of equal length.
            string[] aAddresses = cMsg.RecipAddresses, aNames = cMsg.RecipNames;
            for (int i = 0; i < aAddresses.Length; i++)
                Console.WriteLine("Recipient: " + aNames[i] + " <" + aAddresses[i] + ">");
            if (args.Length > 1)
                Directory.CreateDirectory(args[1]);
            for (int i = 0; i < cMsg.AttachmentCount; i++)
            {
                Console.WriteLine("Attachment: " + cMsg.AttachmentName(i));
                if (args.Length > 1)
                    cMsg.AttachmentSave(i, Path.Combine(args[1], cMsg.AttachmentName(i)));
            }
            cMsg.MsgClose();
            return 0;
        }
    }
}
