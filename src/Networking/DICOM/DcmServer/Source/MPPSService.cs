/*
 * Handles Modality Performed Procedure Step traffic. It accepts the MPPS and Verification
 * presentation contexts and answers C-ECHO with Success. For N-CREATE and N-SET it checks for
 * required tags, then asks changeStatus whether to report Success or Cancel, and sends every N
 * response without a dataset. As written, changeStatus returns true on every call, so a request
 * that carries its required tags always gets Success.
 */
using Dicom.Data;
using System;
using System.Data.SqlClient;
using System.Runtime.CompilerServices;

namespace Dicom.Network.Server
{
    public class MPPSService : DcmServiceBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnReceiveAssociateRequest(DcmAssociate association)
        {
            association.NegotiateAsyncOps = false;
            this.LogID = association.CallingAE;
            DcmAssociateProfile profile = DcmAssociateProfile.Find(association, true);
            byte pid1 = association.FindAbstractSyntax(DicomUID.ModalityPerformedProcedureStepSOPClass);
            byte pid2 = association.FindAbstractSyntax(DicomUID.VerificationSOPClass);
            // FindAbstractSyntax yields 0 when the requester did not propose that class, so only
            // proposed contexts are accepted. Index 0 takes the first proposed transfer syntax.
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
            // The profile is applied after the context results are set and before the accept goes
            // out, so anything it changes on the association is part of the reply.
            profile.Apply(association);
            this.SendAssociateAccept(association);
            Console.WriteLine(ResourceStrings.GetString(181578));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnReceiveCEchoRequest(byte presentationID, ushort messageID, DcmPriority priority)
        {
            this.SendCEchoResponse(presentationID, messageID, DcmStatus.Success);
            Console.WriteLine(ResourceStrings.GetString(181604));
        }

        /// <summary>
        /// Called only after the required tags are present. A true result maps to Success and false
        /// to Cancel.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected bool changeStatus(string InstanceUID, DcmDataset dataset)
        {
            return true;
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnReceiveNSetRequest(byte presentationID, ushort messageID, DicomUID requestedClass, DicomUID requestedInstance, DcmDataset dataset)
        {
            // PerformedProcedureStepID is the only tag N-SET needs. Without it the reply is
            // MissingAttribute and changeStatus is never called.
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
            // Both tags are required; a request carrying only the accession number gets
            // MissingAttribute.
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
