// Stand-in for CDO's Message coclass (CDO.Message), which this Linux machine lacks, with the body
// parts and the ADO header Fields it hands out. MimeKit parses the message. Only the members that
// MsgHeader calls do work; the setters that the interfaces ask for and nobody calls throw
// NotSupportedException.
namespace CDO
{
	using ADODB;
	using MimeKit;
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.IO;
	using System.Runtime.InteropServices.ComTypes;

	public class MessageClass : Message, IDataSource
	{
		private MimeMessage m_cMime = new MimeMessage();
		private HeaderFields m_cFields;

		public IDataSource DataSource
		{
			get { return this; }
		}

		/// <summary>
		/// Source is an ADO stream ("_Stream") that holds the whole message.
		/// </summary>
		public void OpenObject(object Source, string InterfaceName)
		{
			byte[] aData = new byte[((_Stream)Source).Size];
			((IStream)Source).Read(aData, aData.Length, IntPtr.Zero);
			m_cMime = MimeMessage.Load(new MemoryStream(aData));
			m_cFields = null;
		}

		/// <summary>
		/// Nothing can be changed after OpenObject, so there is nothing to write back.
		/// </summary>
		public void Save()
		{
		}

		public string To { get { return FormatAddresses(m_cMime.To); } }
		public string CC { get { return FormatAddresses(m_cMime.Cc); } }
		public string BCC { get { return FormatAddresses(m_cMime.Bcc); } }
		public string From { get { return FormatAddresses(m_cMime.From); } }
		public string Subject { get { return m_cMime.Subject ?? ""; } }
		public string TextBody { get { return m_cMime.TextBody ?? ""; } }

		/// <summary>
		/// The Date header in local time; DateTime.MinValue (OLE date 0) when there is none.
		/// </summary>
		public DateTime SentOn
		{
			get { return m_cMime.Date == DateTimeOffset.MinValue ? DateTime.MinValue : m_cMime.Date.LocalDateTime; }
		}

		public IBodyPart BodyPart
		{
			get { return new BodyPart(m_cMime.Body); }
		}

		public ADODB.Fields Fields
		{
			get { return m_cFields ?? (m_cFields = new HeaderFields(m_cMime.Headers)); }
		}

		/// <summary>
		/// Writes each mailbox as "Name" &lt;address&gt; (or &lt;address&gt; alone), joined by ", ";
		/// an empty group as its name and a colon.
		/// </summary>
		private static string FormatAddresses(InternetAddressList cList)
		{
			List<string> aItems = new List<string>();
			foreach (InternetAddress cAddress in cList)
			{
				GroupAddress cGroup = cAddress as GroupAddress;
				MailboxAddress cMailbox = cAddress as MailboxAddress;
				if (cGroup != null)
					aItems.Add(cGroup.Members.Count == 0 ? cGroup.Name + ":" : FormatAddresses(cGroup.Members));
				else if (string.IsNullOrEmpty(cMailbox.Name))
					aItems.Add("<" + cMailbox.Address + ">");
				else
					aItems.Add("\"" + cMailbox.Name + "\" <" + cMailbox.Address + ">");
			}
			return string.Join(", ", aItems);
		}
	}

	class BodyPart : IBodyPart
	{
		private readonly MimeEntity m_cEntity;

		public BodyPart(MimeEntity cEntity)
		{
			m_cEntity = cEntity;
		}

		public IBodyParts BodyParts
		{
			get { return new BodyParts(m_cEntity as Multipart); }
		}

		public string ContentMediaType
		{
			get { return m_cEntity.ContentType.MimeType.ToLowerInvariant(); }
			set { throw new NotSupportedException(); }
		}

		public string FileName
		{
			get { return (m_cEntity.ContentDisposition != null ? m_cEntity.ContentDisposition.FileName : null) ?? m_cEntity.ContentType.Name ?? ""; }
		}

		/// <summary>
		/// The content with its transfer encoding removed; an attached message whole.
		/// </summary>
		public ADODB.Stream GetDecodedContentStream()
		{
			MemoryStream cData = new MemoryStream();
			MessagePart cMessage = m_cEntity as MessagePart;
			MimePart cPart = m_cEntity as MimePart;
			if (cMessage != null)
				cMessage.Message.WriteTo(cData);
			else if (cPart != null && cPart.Content != null)
				cPart.Content.DecodeTo(cData);
			return new StreamClass(cData.ToArray());
		}
	}

	/// <summary>
	/// The parts of a multipart, 1-based as CDO counts them; none for any other part.
	/// </summary>
	class BodyParts : IBodyParts
	{
		private readonly List<MimeEntity> m_aParts = new List<MimeEntity>();

		public BodyParts(Multipart cMultipart)
		{
			if (cMultipart != null)
				m_aParts.AddRange(cMultipart);
		}

		public int Count
		{
			get { return m_aParts.Count; }
		}

		public IBodyPart this[int Index]
		{
			get { return new BodyPart(m_aParts[Index - 1]); }
		}

		public IEnumerator GetEnumerator()
		{
			foreach (MimeEntity cPart in m_aParts)
				yield return new BodyPart(cPart);
		}
	}

	/// <summary>
	/// The message's headers as ADO fields named "urn:schemas:mailheader:" + the header's name,
	/// 0-based as ADO counts them.
	/// </summary>
	class HeaderFields : ADODB.Fields
	{
		private readonly List<Field> m_aFields = new List<Field>();

		public HeaderFields(HeaderList cHeaders)
		{
			foreach (Header cHeader in cHeaders)
				m_aFields.Add(new HeaderField(cHeader));
		}

		public int Count
		{
			get { return m_aFields.Count; }
		}

		public Field this[object Index]
		{
			get { return m_aFields[Convert.ToInt32(Index)]; }
		}

		public IEnumerator GetEnumerator()
		{
			return m_aFields.GetEnumerator();
		}
	}

	/// <summary>
	/// A header's value as a string; Type is adEmpty when the value is empty.
	/// </summary>
	class HeaderField : Field
	{
		private readonly string m_sName;
		private readonly string m_sValue;

		public HeaderField(Header cHeader)
		{
			m_sName = "urn:schemas:mailheader:" + cHeader.Field;
			m_sValue = cHeader.Value;
		}

		public string Name
		{
			get { return m_sName; }
		}

		public DataTypeEnum Type
		{
			get { return m_sValue.Length == 0 ? DataTypeEnum.adEmpty : DataTypeEnum.adBSTR; }
			set { throw new NotSupportedException(); }
		}

		public object Value
		{
			get { return m_sValue; }
			set { throw new NotSupportedException(); }
		}
	}
}
