/*
 * Serves DICOM Modality Worklist queries. It accepts the worklist FIND and Verification contexts,
 * turns a C-FIND's patient name and scheduled start-date range into a call to the host's
 * GetWorkList hook, and streams each returned entry back as its own Pending response, followed by
 * one final Success. C-ECHO, N-CREATE and N-SET are answered with the same tag checks as the MPPS
 * service, and there changeStatus returns true on every call. No handler keeps state between
 * calls.
 */
using Dicom.Data;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Dicom.Network.Server
{
    public class MWLService : DcmServiceBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnReceiveAssociateRequest(DcmAssociate association)
        {
            association.NegotiateAsyncOps = false;
            this.LogID = association.CallingAE;
            DcmAssociateProfile profile = DcmAssociateProfile.Find(association, true);
            byte pid1 = association.FindAbstractSyntax(DicomUID.ModalityWorklistInformationModelFIND);
            byte pid2 = association.FindAbstractSyntax(DicomUID.VerificationSOPClass);
            // A zero ID means the requester did not propose that class, so the context is left
            // unaccepted.
            if (pid1 > 0) 
            {
                association.SetPresentationContextResult(pid1, DcmPresContextResult.Accept);
                association.SetAcceptedTransferSyntax(pid1, 0);
            }
            if (pid2 > 0) 
            {
                association.SetPresentationContextResult(pid2, DcmPresContextResult.Accept);
                association.SetAcceptedTransferSyntax(pid2, 0);
            }
            profile.Apply(association);
            this.SendAssociateAccept(association);
            Console.WriteLine(ResourceStrings.GetString(181638));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnReceiveCEchoRequest(byte presentationID, ushort messageID, DcmPriority priority)
        {
            this.SendCEchoResponse(presentationID, messageID, DcmStatus.Success);
            Console.WriteLine(ResourceStrings.GetString(181662));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnReceiveCFindRequest(byte presentationID, ushort messageID, DcmPriority priority, DcmDataset dataset)
        {
            // Because items starts empty, a query without a patient name, or one made while the
            // GetWorkList hook is null, still gets the closing Success with no Pending matches.
            List<WorkListEntity> items = new List<WorkListEntity>();
            string patientName = "";
            // The patient name gates the whole search: a dataset without it skips date parsing and
            // the hook call. A present but null name element becomes an empty string.
            if (dataset.Elements.Count > 0 && dataset.Contains(DicomTags.PatientsName))
            {
                var patientsNameElement = dataset.GetPN(DicomTags.PatientsName);
                patientName = patientsNameElement != null ? (patientsNameElement.GetValue() ?? "") : "";
                string range = null;
                var stepSequence = dataset.GetSQ(DicomTags.ScheduledProcedureStepSequence);
                // Only the first scheduled step item is read and any later items are ignored. A
                // missing sequence leaves range null, so the full date span is searched.
                if (stepSequence != null && stepSequence.SequenceItems != null && stepSequence.SequenceItems.Count > 0 && stepSequence.SequenceItems[0].Dataset != null)
                {
                    var startDateElement = stepSequence.SequenceItems[0].Dataset.GetElement(DicomTags.ScheduledProcedureStepStartDate);
                    if (startDateElement != null)
                        range = startDateElement.GetValueString();
                }
                // These defaults cover all dates, so an absent or empty range filters nothing.
                DateTime startDate = DateTime.MinValue, endDate = DateTime.MaxValue;
                if (!string.IsNullOrEmpty(range))
                {
                    // The range is split on '-'. A single day D gives start = end = D, and 'A-B'
                    // gives start A and end B. '-B' keeps start at MinValue because the empty
                    // first part fails to parse, and 'A-' keeps end at MaxValue. Any part that is
                    // not an exact yyyyMMdd value falls back to MinValue or MaxValue for its end,
                    // and parts after the second are ignored.
                    string[] ss = range.Split(new char[] { '-' });
                    if (ss.Length >= 1)
                    {
                        if (!DateTime.TryParseExact(ss[0], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out startDate)) startDate = DateTime.MinValue;
                        else if (ss.Length == 1) endDate = startDate;
                    }
                    if (ss.Length >= 2)
                    {
                        if (!DateTime.TryParseExact(ss[1], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out endDate)) endDate = DateTime.MaxValue;
                    }
                }
                if (ExtendDicom.GetWorkList != null)
                    items = ExtendDicom.GetWorkList(patientName, startDate, endDate);
                Console.WriteLine(ResourceStrings.GetString(181694), patientName, range);
            }
            string aeTitle = "";
            // index advances once per entry, read before and incremented after the step ID line.
            // So the k-th entry, counting from 0, gets k as both RequestedProcedureID and
            // ScheduledProcedureStepID: the first gets 0 and 0, the second 1 and 1.
            for (int index = 0, count = 0; count < items.Count; count++)
            {
                // Each reply is built fresh in the request's transfer syntax. PatientID and
                // AccessionNumber both carry the entry's Id, and because aeTitle stays empty, the
                // name goes out as PName unchanged and ScheduledStationAETitle is empty.
                var result = new DcmDataset(dataset.InternalTransferSyntax);
                result.AddElementWithValue(DicomTags.SpecificCharacterSet, ResourceStrings.GetString(780));
                result.AddElementWithValue(DicomTags.PatientsName, items[count].PName + aeTitle);
                result.AddElementWithValue(DicomTags.PatientID, items[count].Id);
                result.AddElementWithValue(DicomTags.PatientsBirthDate, string.Format(ResourceStrings.GetString(181756), items[count].PBirthday));
                result.AddElementWithValue(DicomTags.AccessionNumber, items[count].Id);
                result.AddElementWithValue(DicomTags.StudyDescription, "");
                result.AddElementWithValue(DicomTags.PatientsSex, ResourceStrings.GetString(181784));
                result.AddElementWithValue(DicomTags.Modality, ResourceStrings.GetString(177454));
                result.AddElementWithValue(DicomTags.RequestedProcedureID, index.ToString());
                DcmItemSequence scheduledprocedurestepsequence = new DcmItemSequence(DicomTags.ScheduledProcedureStepSequence);
                DcmItemSequenceItem sequenceItem = new DcmItemSequenceItem();
                sequenceItem.Dataset.AddElementWithValue(DicomTags.ScheduledProcedureStepStartDate, string.Format(ResourceStrings.GetString(181756), items[count].PTreatmentDate));
                sequenceItem.Dataset.AddElementWithValue(DicomTags.ScheduledProcedureStepID, (index++).ToString());
                sequenceItem.Dataset.AddElementWithValue(DicomTags.Modality, ResourceStrings.GetString(177454));
                sequenceItem.Dataset.AddElementWithValue(DicomTags.ScheduledStationAETitle, aeTitle);
                scheduledprocedurestepsequence.AddSequenceItem(sequenceItem);
                result.AddItem(scheduledprocedurestepsequence);
                // Each match is its own Pending response. The final Success carries no dataset and
                // tells the requester that the result set is complete.
                SendCFindResponse(presentationID, messageID, result, DcmStatus.Pending);
            }
            SendCFindResponse(presentationID, messageID, null, DcmStatus.Success);
            Console.WriteLine(ResourceStrings.GetString(181790));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private SqlDataReader exucReader(string aeTitle) {
            string selCommand = string.Format(ResourceStrings.GetString(181832), (aeTitle ?? string.Empty).Replace("'", "''"));
            return SqlHelper.ExecuteReader(SqlHelper.GetConnSting(), CommandType.Text, selCommand);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected bool changeStatus(string InstanceUID, DcmDataset dataset)
        {
            return true;
        }

        
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnReceiveNSetRequest(byte presentationID, ushort messageID, DicomUID requestedClass, DicomUID requestedInstance, DcmDataset dataset)
        {
            // Without PerformedProcedureStepID the reply is MissingAttribute and changeStatus is
            // not consulted.
            if (dataset.Contains(DicomTags.PerformedProcedureStepID)) {
                if (changeStatus(requestedInstance.UID, dataset)) {
                    SendNSetResponse(presentationID, messageID, requestedClass, requestedInstance, null, DcmStatus.Success);
                } else {
                    SendNSetResponse(presentationID, messageID, requestedClass, requestedInstance, null, DcmStatus.Cancel);
                }                
            } else {
                SendNSetResponse(presentationID, messageID, requestedClass, requestedInstance, null, DcmStatus.MissingAttribute);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnReceiveNCreateRequest(byte presentationID, ushort messageID, DicomUID affectedClass, DicomUID affectedInstance, DcmDataset dataset)
        {
            // AccessionNumber and PerformedProcedureStepID must both be present before
            // changeStatus decides between Success and Cancel.
            if (dataset.Contains(DicomTags.AccessionNumber) && dataset.Contains(DicomTags.PerformedProcedureStepID))
            {
                if (changeStatus(affectedInstance.UID, dataset)) {
                    SendNCreateResponse(presentationID, messageID, affectedClass, affectedInstance, null, DcmStatus.Success);
                } else {
                    SendNCreateResponse(presentationID, messageID, affectedClass, affectedInstance, null, DcmStatus.Cancel);
                }
            }
            else
            {
                SendNCreateResponse(presentationID, messageID, affectedClass, affectedInstance, null, DcmStatus.MissingAttribute);
            }
        }
    }
}
