using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using PDU = Zentevik.EvvaVex.Private.Interfaces.Dicom.Access.DICOMAssociateDescriptor;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Access
{
	/// <summary>
	/// Builds the A-ASSOCIATE-RQ and A-ASSOCIATE-AC PDUs (PS3.8 9.3.2, 9.3.3) from an associate
	/// descriptor: the counterpart of AssociatePDUdecoder. The request proposes every presentation
	/// context of the descriptor; the accept answers every requested context with its result and
	/// accepted transfer syntax. The user information item carries the maximum PDU length, the
	/// implementation class UID and version name, the asynchronous operations window (only when it
	/// differs from one/one) and the SCP/SCU role selections.
	/// </summary>
	public class AssociatePDUencoder
	{
		private const string DefaultApplicationContextName = "1.2.840.10008.3.1.1.1";
		private const string DefaultTransferSyntax = "1.2.840.10008.1.2";

		private readonly IDICOMAssociateDescriptor descriptor;

		public AssociatePDUencoder(IDICOMAssociateDescriptor theDescriptor)
		{
			descriptor = theDescriptor;
		}

		/// <summary>The whole A-ASSOCIATE-RQ PDU, header included.</summary>
		public virtual byte[] AssociateRequest
		{
			get
			{
				if (LogEvent.associateDetails.isOn)
					Log.LogInfo(LogEvent.associateDetails, "Start encoding A-ASSOCIATE-RQ PDU");
				MemoryStream body = new MemoryStream();
				WriteFixedPart(body);
				WriteApplicationContext(body);
				IPresentationContext[] contexts = descriptor.PresentationContexts ?? new IPresentationContext[0];
				foreach (IPresentationContext pc in contexts)
				{
					MemoryStream item = new MemoryStream();
					item.WriteByte((byte) pc.PresentationCxtId);
					item.WriteByte(0);
					item.WriteByte(0);
					item.WriteByte(0);
					WriteItem(item, PDU.ITEM_TYPE_ABSTRACT_SYNTAX, Ascii(pc.AbstractSyntax));
					foreach (string ts in pc.TransferSyntaxes ?? new string[0])
					{
						WriteItem(item, PDU.ITEM_TYPE_TRANSFER_SYNTAX, Ascii(ts));
					}
					WriteItem(body, PDU.ITEM_TYPE_PRESENTATION_CONTEXT_RQ, item.ToArray());
				}
				WriteUserInformation(body, contexts, false);
				return Pdu(0x01, body.ToArray());
			}
		}

		/// <summary>The whole A-ASSOCIATE-AC PDU, header included.</summary>
		public virtual byte[] AssociateAccept
		{
			get
			{
				if (LogEvent.associateDetails.isOn)
					Log.LogInfo(LogEvent.associateDetails, "Start encoding A-ASSOCIATE-AC PDU");
				MemoryStream body = new MemoryStream();
				WriteFixedPart(body);
				WriteApplicationContext(body);
				IPresentationContext[] contexts = descriptor.AllPresentationContexts ?? descriptor.PresentationContexts ?? new IPresentationContext[0];
				foreach (IPresentationContext pc in contexts)
				{
					MemoryStream item = new MemoryStream();
					item.WriteByte((byte) pc.PresentationCxtId);
					item.WriteByte(0);
					// a context that was never answered is refused without reason
					item.WriteByte((byte) (pc.AcceptanceState == PresentationContext.NotNegotiated ? PresentationContext.NoReason : pc.AcceptanceState));
					item.WriteByte(0);
					// the transfer syntax is only significant for an accepted context, but is always sent
					string ts = pc.AcceptedTransferSyntax;
					if (ts == null)
					{
						ts = pc.TransferSyntaxes != null && pc.TransferSyntaxes.Length > 0 ? pc.TransferSyntaxes[0] : DefaultTransferSyntax;
					}
					WriteItem(item, PDU.ITEM_TYPE_TRANSFER_SYNTAX, Ascii(ts));
					WriteItem(body, PDU.ITEM_TYPE_PRESENTATION_CONTEXT_AC, item.ToArray());
				}
				WriteUserInformation(body, contexts, true);
				return Pdu(0x02, body.ToArray());
			}
		}

		/// <summary>
		/// Protocol version, two reserved bytes, called and calling AE titles (16 bytes, space
		/// padded) and 32 reserved bytes.
		/// </summary>
		private void WriteFixedPart(Stream s)
		{
			WriteShort(s, PDU.PROTOCOL_VERSION);
			WriteShort(s, 0);
			s.Write(AETitle(descriptor.CalledAETitle), 0, 16);
			s.Write(AETitle(descriptor.CallingAETitle), 0, 16);
			s.Write(new byte[32], 0, 32);
		}

		private void WriteApplicationContext(Stream s)
		{
			string name = descriptor.ApplicationContextName;
			WriteItem(s, PDU.ITEM_TYPE_APPLICATION_CONTEXT, Ascii(string.IsNullOrEmpty(name) ? DefaultApplicationContextName : name));
		}

		private void WriteUserInformation(Stream s, IPresentationContext[] contexts, bool accept)
		{
			MemoryStream user = new MemoryStream();

			byte[] maxLength = new byte[4];
			PutInt(maxLength, 0, descriptor.MaxDataPDULength);
			WriteItem(user, PDU.ITEM_TYPE_MAX_LENGTH, maxLength);

			string classUID = descriptor.ImplementationClassUID;
			if (!string.IsNullOrEmpty(classUID))
			{
				WriteItem(user, PDU.ITEM_TYPE_IMPLEMENT_CLASS_UID, Ascii(classUID));
			}

			short invoked = descriptor.MaxOperationsInvoked;
			short performed = descriptor.MaxOperationsPerformed;
			if (invoked != 1 || performed != 1)
			{
				MemoryStream async = new MemoryStream();
				WriteShort(async, invoked);
				WriteShort(async, performed);
				WriteItem(user, PDU.ITEM_TYPE_ASYNC_OPERATIONS, async.ToArray());
			}

			// one role selection per SOP class
			List<string> done = new List<string>();
			foreach (IPresentationContext ipc in contexts)
			{
				PresentationContext pc = ipc as PresentationContext;
				if (pc == null || !pc.IsRoleSelectionProposed || done.Contains(pc.AbstractSyntax))
				{
					continue;
				}
				if (accept && !pc.IsRoleSelectionAnswered)
				{
					continue;
				}
				done.Add(pc.AbstractSyntax);
				byte[] uid = Ascii(pc.AbstractSyntax);
				MemoryStream role = new MemoryStream();
				WriteShort(role, uid.Length);
				role.Write(uid, 0, uid.Length);
				role.WriteByte((byte) ((accept ? pc.AcceptedSCURole : pc.ProposedSCURole) ? 1 : 0));
				role.WriteByte((byte) ((accept ? pc.AcceptedSCPRole : pc.ProposedSCPRole) ? 1 : 0));
				WriteItem(user, PDU.ITEM_TYPE_SCP_SCU, role.ToArray());
			}

			string version = descriptor.ImplementationVersionName;
			if (!string.IsNullOrEmpty(version))
			{
				byte[] v = Ascii(version);
				WriteItem(user, PDU.ITEM_TYPE_IMPLEMENT_VERSION, v.Length > 16 ? Sub(v, 16) : v);
			}

			WriteItem(s, PDU.ITEM_TYPE_USER_INFO, user.ToArray());
		}

		private static byte[] Pdu(int type, byte[] body)
		{
			byte[] pdu = new byte[6 + body.Length];
			pdu[0] = (byte) type;
			pdu[1] = 0;
			PutInt(pdu, 2, body.Length);
			Array.Copy(body, 0, pdu, 6, body.Length);
			return pdu;
		}

		/// <summary>Item type, a reserved byte, the 16-bit big-endian length and the value.</summary>
		private static void WriteItem(Stream s, int itemType, byte[] value)
		{
			s.WriteByte((byte) itemType);
			s.WriteByte(0);
			WriteShort(s, value.Length);
			s.Write(value, 0, value.Length);
		}

		private static void WriteShort(Stream s, int value)
		{
			s.WriteByte((byte) (value >> 8 & 0xff));
			s.WriteByte((byte) (value & 0xff));
		}

		private static void PutInt(byte[] b, int offset, int value)
		{
			b[offset] = (byte) (value >> 24 & 0xff);
			b[offset + 1] = (byte) (value >> 16 & 0xff);
			b[offset + 2] = (byte) (value >> 8 & 0xff);
			b[offset + 3] = (byte) (value & 0xff);
		}

		private static byte[] Ascii(string s)
		{
			return Encoding.ASCII.GetBytes((s ?? "").Trim());
		}

		private static byte[] Sub(byte[] b, int length)
		{
			byte[] r = new byte[length];
			Array.Copy(b, r, length);
			return r;
		}

		private static byte[] AETitle(string title)
		{
			byte[] ae = new byte[16];
			for (int i = 0; i < 16; i++)
			{
				ae[i] = (byte) ' ';
			}
			byte[] t = Ascii(title);
			Array.Copy(t, ae, Math.Min(16, t.Length));
			return ae;
		}
	}
}
