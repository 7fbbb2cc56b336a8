// Stand-in for the mDCM toolkit, which no package registry serves: only the members that DcmServer calls, in memory,
// with no network, no encoding and no files. A host calls the public Receive* methods in place of mDCM's network layer,
// and reads what the service sent in Responses.
using Dicom.Data;
using System;
using System.Collections.Generic;

namespace Dicom
{
    public class DicomUID
    {
        public static DicomUID VerificationSOPClass = new DicomUID("1.2.840.10008.1.1");
        public static DicomUID ModalityWorklistInformationModelFIND = new DicomUID("1.2.840.10008.5.1.4.31");
        public static DicomUID ModalityPerformedProcedureStepSOPClass = new DicomUID("1.2.840.10008.3.1.2.3.3");
        public string UID;

        public DicomUID(string uid)
        {
            UID = uid;
        }
    }
}

namespace Dicom.Data
{
    public class DicomTag : IComparable<DicomTag>
    {
        public uint Card;

        public DicomTag(uint card)
        {
            Card = card;
        }

        public int CompareTo(DicomTag other)
        {
            return Card.CompareTo(other.Card);
        }

        public override string ToString()
        {
            return string.Format("({0:X4},{1:X4})", Card >> 16, Card & 0xFFFF);
        }
    }

    public static class DicomTags
    {
        public static DicomTag SpecificCharacterSet = new DicomTag(0x00080005);
        public static DicomTag AccessionNumber = new DicomTag(0x00080050);
        public static DicomTag Modality = new DicomTag(0x00080060);
        public static DicomTag StudyDescription = new DicomTag(0x00081030);
        public static DicomTag PatientsName = new DicomTag(0x00100010);
        public static DicomTag PatientID = new DicomTag(0x00100020);
        public static DicomTag PatientsBirthDate = new DicomTag(0x00100030);
        public static DicomTag PatientsSex = new DicomTag(0x00100040);
        public static DicomTag ScheduledStationAETitle = new DicomTag(0x00400001);
        public static DicomTag ScheduledProcedureStepStartDate = new DicomTag(0x00400002);
        public static DicomTag ScheduledProcedureStepID = new DicomTag(0x00400009);
        public static DicomTag ScheduledProcedureStepSequence = new DicomTag(0x00400100);
        public static DicomTag PerformedProcedureStepID = new DicomTag(0x00400253);
        public static DicomTag RequestedProcedureID = new DicomTag(0x00401001);
    }

    public abstract class DcmItem
    {
        public DicomTag Tag;

        protected DcmItem(DicomTag tag)
        {
            Tag = tag;
        }
    }

    public class DcmElement : DcmItem
    {
        private string value;

        public DcmElement(DicomTag tag, string value) : base(tag)
        {
            this.value = value;
        }

        public string GetValue()
        {
            return value;
        }

        public string GetValueString()
        {
            return value;
        }
    }

    public class DcmItemSequence : DcmItem
    {
        public List<DcmItemSequenceItem> SequenceItems = new List<DcmItemSequenceItem>();

        public DcmItemSequence(DicomTag tag) : base(tag)
        {
        }

        public void AddSequenceItem(DcmItemSequenceItem item)
        {
            SequenceItems.Add(item);
        }
    }

    public class DcmItemSequenceItem
    {
        public DcmDataset Dataset = new DcmDataset(null);
    }

    public class DcmDataset
    {
        private SortedList<DicomTag, DcmItem> items = new SortedList<DicomTag, DcmItem>();
        public string InternalTransferSyntax;

        public DcmDataset(string transferSyntax)
        {
            InternalTransferSyntax = transferSyntax;
        }

        public IList<DcmItem> Elements
        {
            get { return items.Values; }
        }

        public bool Contains(DicomTag tag)
        {
            return items.ContainsKey(tag);
        }

        public DcmElement GetElement(DicomTag tag)
        {
            items.TryGetValue(tag, out DcmItem item);
            return item as DcmElement;
        }

        public DcmElement GetPN(DicomTag tag)
        {
            return GetElement(tag);
        }

        public DcmItemSequence GetSQ(DicomTag tag)
        {
            items.TryGetValue(tag, out DcmItem item);
            return item as DcmItemSequence;
        }

        public void AddElementWithValue(DicomTag tag, string value)
        {
            AddItem(new DcmElement(tag, value));
        }

        public void AddItem(DcmItem item)
        {
            items[item.Tag] = item;
        }
    }
}

namespace Dicom.Network
{
    public enum DcmPresContextResult
    {
        Proposed,
        Accept
    }

    public enum DcmPriority
    {
        Medium
    }

    public enum DcmStatus
    {
        Success,
        Pending,
        Cancel,
        MissingAttribute
    }

    public class DcmAssociate
    {
        public string CallingAE;
        public bool NegotiateAsyncOps;
        public DicomUID[] AbstractSyntaxes;
        public DcmPresContextResult[] Results;

        public DcmAssociate(string callingAE, params DicomUID[] abstractSyntaxes)
        {
            CallingAE = callingAE;
            AbstractSyntaxes = abstractSyntaxes;
            Results = new DcmPresContextResult[abstractSyntaxes.Length];
        }

        /// <summary>
        /// Unlike mDCM, which takes presentation context IDs from the associate request it
        /// received, this stub derives them from each syntax's position in the constructor list:
        /// the first gets 1, the third gets 5, and an unknown syntax gets 0.
        /// SetPresentationContextResult halves the ID to get back the index, so 5 maps to index 2.
        /// </summary>
        public byte FindAbstractSyntax(DicomUID abstractSyntax)
        {
            int index = Array.FindIndex(AbstractSyntaxes, uid => uid.UID == abstractSyntax.UID);
            return index < 0 ? (byte)0 : (byte)(index * 2 + 1);
        }

        public void SetPresentationContextResult(byte presentationID, DcmPresContextResult result)
        {
            Results[presentationID / 2] = result;
        }

        /// <summary>
        /// Empty here, so no accepted transfer syntax is recorded, whereas mDCM stores it on the
        /// presentation context.
        /// </summary>
        public void SetAcceptedTransferSyntax(byte presentationID, int index)
        {
        }
    }

    public class DcmAssociateProfile
    {
        public static DcmAssociateProfile Find(DcmAssociate association, bool useDefaultIfNoneFound)
        {
            return new DcmAssociateProfile();
        }

        public void Apply(DcmAssociate association)
        {
        }
    }

    public class DcmServiceBase
    {
        public string LogID;
        public List<(string Command, DcmStatus Status, DcmDataset Dataset)> Responses = new();

        public void ReceiveAssociateRequest(DcmAssociate association)
        {
            OnReceiveAssociateRequest(association);
        }

        public void ReceiveCEchoRequest(byte presentationID, ushort messageID, DcmPriority priority)
        {
            OnReceiveCEchoRequest(presentationID, messageID, priority);
        }

        public void ReceiveCFindRequest(byte presentationID, ushort messageID, DcmPriority priority, DcmDataset dataset)
        {
            OnReceiveCFindRequest(presentationID, messageID, priority, dataset);
        }

        public void ReceiveNCreateRequest(byte presentationID, ushort messageID, DicomUID affectedClass, DicomUID affectedInstance, DcmDataset dataset)
        {
            OnReceiveNCreateRequest(presentationID, messageID, affectedClass, affectedInstance, dataset);
        }

        public void ReceiveNSetRequest(byte presentationID, ushort messageID, DicomUID requestedClass, DicomUID requestedInstance, DcmDataset dataset)
        {
            OnReceiveNSetRequest(presentationID, messageID, requestedClass, requestedInstance, dataset);
        }

        protected virtual void OnReceiveAssociateRequest(DcmAssociate association)
        {
        }

        protected virtual void OnReceiveCEchoRequest(byte presentationID, ushort messageID, DcmPriority priority)
        {
        }

        protected virtual void OnReceiveCFindRequest(byte presentationID, ushort messageID, DcmPriority priority, DcmDataset dataset)
        {
        }

        protected virtual void OnReceiveNCreateRequest(byte presentationID, ushort messageID, DicomUID affectedClass, DicomUID affectedInstance, DcmDataset dataset)
        {
        }

        protected virtual void OnReceiveNSetRequest(byte presentationID, ushort messageID, DicomUID requestedClass, DicomUID requestedInstance, DcmDataset dataset)
        {
        }

        /// <summary>
        /// Each Send method keeps only the command name, status and dataset, dropping the IDs and
        /// UIDs it is given, which mDCM puts into the message it sends.
        /// </summary>
        protected void SendAssociateAccept(DcmAssociate association)
        {
            Responses.Add(("A-ASSOCIATE-AC", DcmStatus.Success, null));
        }

        protected void SendCEchoResponse(byte presentationID, ushort messageID, DcmStatus status)
        {
            Responses.Add(("C-ECHO-RSP", status, null));
        }

        protected void SendCFindResponse(byte presentationID, ushort messageID, DcmDataset dataset, DcmStatus status)
        {
            Responses.Add(("C-FIND-RSP", status, dataset));
        }

        protected void SendNCreateResponse(byte presentationID, ushort messageID, DicomUID affectedClass, DicomUID affectedInstance, DcmDataset dataset, DcmStatus status)
        {
            Responses.Add(("N-CREATE-RSP", status, dataset));
        }

        protected void SendNSetResponse(byte presentationID, ushort messageID, DicomUID requestedClass, DicomUID requestedInstance, DcmDataset dataset, DcmStatus status)
        {
            Responses.Add(("N-SET-RSP", status, dataset));
        }
    }
}
