/*
 * xUnit tests that drive MWLService and MPPSService through the stub's Receive methods and check
 * the Responses list they fill, with no network involved. The C-FIND tests replace the static
 * ExtendDicom.GetWorkList with a lambda that records its arguments and returns fixed entities, so
 * no database is read. xUnit runs tests in one class one after another, so these swaps of the
 * shared delegate do not overlap. Query and Dataset build the request datasets.
 */
using Dicom;
using Dicom.Data;
using Dicom.Network;
using Dicom.Network.Server;
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

public class DcmServerTests
{
    /// <summary>
    /// Builds a C-FIND identifier with one scheduled-step item carrying the date. A null name
    /// leaves PatientsName out entirely, which the service treats as no name given.
    /// </summary>
    private static DcmDataset Query(string patientName, string startDate)
    {
        var query = new DcmDataset(null);
        if (patientName != null)
        {
            query.AddElementWithValue(DicomTags.PatientsName, patientName);
        }
        var sequence = new DcmItemSequence(DicomTags.ScheduledProcedureStepSequence);
        var item = new DcmItemSequenceItem();
        item.Dataset.AddElementWithValue(DicomTags.ScheduledProcedureStepStartDate, startDate);
        sequence.AddSequenceItem(item);
        query.AddItem(sequence);
        return query;
    }

    /// <summary>
    /// Gives every tag the value "1"; the MPPS checks depend only on which tags are present.
    /// </summary>
    private static DcmDataset Dataset(params DicomTag[] tags)
    {
        var dataset = new DcmDataset(null);
        foreach (var tag in tags)
        {
            dataset.AddElementWithValue(tag, "1");
        }
        return dataset;
    }

    [Fact]
    public void ConfigureLoadReadsShippedSettings()
    {
        // Configure.load must find the settings copied to the test output folder, so the working
        // directory is moved there first.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        Configure.load();
        Assert.Contains("Database=DcmServer", Configure.DBconnectionStr);
        Assert.Equal("104", Configure.ports["MWL"]);
        Assert.Equal("105", Configure.ports["MPPS"]);
        Assert.Equal("CT", Configure.profiles["CT01"].fields["Modality"]);
    }

    [Fact]
    public void AssociationAcceptsOnlyOwnSopClassAndVerification()
    {
        // Results starts filled with Proposed, the enum's zero value. The service accepts only its
        // own SOP class and Verification, so the first context stays Proposed.
        var mwl = new DcmAssociate("CT01", DicomUID.ModalityPerformedProcedureStepSOPClass, DicomUID.ModalityWorklistInformationModelFIND, DicomUID.VerificationSOPClass);
        new MWLService().ReceiveAssociateRequest(mwl);
        Assert.Equal(new[] { DcmPresContextResult.Proposed, DcmPresContextResult.Accept, DcmPresContextResult.Accept }, mwl.Results);
        var mpps = new DcmAssociate("CT01", DicomUID.ModalityWorklistInformationModelFIND, DicomUID.ModalityPerformedProcedureStepSOPClass, DicomUID.VerificationSOPClass);
        new MPPSService().ReceiveAssociateRequest(mpps);
        Assert.Equal(new[] { DcmPresContextResult.Proposed, DcmPresContextResult.Accept, DcmPresContextResult.Accept }, mpps.Results);
    }

    [Fact]
    public void CEchoAnswersSuccess()
    {
        foreach (var service in new DcmServiceBase[] { new MWLService(), new MPPSService() })
        {
            service.ReceiveCEchoRequest(1, 1, DcmPriority.Medium);
            // C-ECHO yields exactly one response: Success, with no dataset.
            Assert.Equal(("C-ECHO-RSP", DcmStatus.Success, (DcmDataset)null), Assert.Single(service.Responses));
        }
    }

    /// <summary>
    /// Each case traces how the date range is parsed. "A-B" passes both dates. "-B" starts at
    /// 00010101, the date of DateTime.MinValue. "A-" ends at 99991231, the date of
    /// DateTime.MaxValue. A single date is both start and end.
    /// </summary>
    [Theory]
    [InlineData("20261210-20261213", "20261210", "20261213")]
    [InlineData("-20261213", "00010101", "20261213")]
    [InlineData("20261210-", "20261210", "99991231")]
    [InlineData("20261210", "20261210", "20261210")]
    public void CFindAnswersOnePendingPerEntityThenSuccess(string range, string expectedStart, string expectedEnd)
    {
        string asked = null;
        ExtendDicom.GetWorkList = (name, start, end) =>
        {
            asked = string.Format("{0} {1:yyyyMMdd} {2:yyyyMMdd}", name, start, end);
            return new List<WorkListEntity>
            {
                new WorkListEntity { Id = "A1", PName = "DOE^JOHN", PBirthday = new DateTime(1970, 1, 2), PTreatmentDate = new DateTime(2026, 12, 11) },
                new WorkListEntity { Id = "A2", PName = "DOE^JANE", PBirthday = new DateTime(1980, 3, 4), PTreatmentDate = new DateTime(2026, 12, 12) }
            };
        };
        var service = new MWLService();
        service.ReceiveCFindRequest(1, 1, DcmPriority.Medium, Query("DOE*", range));
        // The name reaches the lookup unchanged, with its '*' still attached.
        Assert.Equal("DOE* " + expectedStart + " " + expectedEnd, asked);
        // Two entities give two Pending answers in the returned order, then a final Success, so
        // index 1 is the second entity, DOE^JANE.
        Assert.Equal(3, service.Responses.Count);
        var answer = service.Responses[1];
        Assert.Equal(DcmStatus.Pending, answer.Status);
        Assert.Equal("DOE^JANE", answer.Dataset.GetElement(DicomTags.PatientsName).GetValueString());
        // Id is answered as AccessionNumber, the birthday as yyyyMMdd, and PTreatmentDate as the
        // step's start date with step ID "1".
        Assert.Equal("A2", answer.Dataset.GetElement(DicomTags.AccessionNumber).GetValueString());
        Assert.Equal("19800304", answer.Dataset.GetElement(DicomTags.PatientsBirthDate).GetValueString());
        var step = answer.Dataset.GetSQ(DicomTags.ScheduledProcedureStepSequence).SequenceItems[0].Dataset;
        Assert.Equal("20261212", step.GetElement(DicomTags.ScheduledProcedureStepStartDate).GetValueString());
        Assert.Equal("1", step.GetElement(DicomTags.ScheduledProcedureStepID).GetValueString());
        Assert.Equal(DcmStatus.Success, service.Responses[2].Status);
        Assert.Null(service.Responses[2].Dataset);
    }

    [Fact]
    public void CFindWithoutPatientNameAsksNothingAndAnswersSuccess()
    {
        bool asked = false;
        ExtendDicom.GetWorkList = (name, start, end) =>
        {
            asked = true;
            return new List<WorkListEntity>();
        };
        var service = new MWLService();
        service.ReceiveCFindRequest(1, 1, DcmPriority.Medium, Query(null, "20261210"));
        // Without PatientsName the lookup is never called, and only the closing Success is sent.
        Assert.False(asked);
        Assert.Equal(("C-FIND-RSP", DcmStatus.Success, (DcmDataset)null), Assert.Single(service.Responses));
    }

    [Fact]
    public void MppsAnswersNCreateAndNSetWithSuccess()
    {
        var service = new MPPSService();
        var instance = new DicomUID("2.25.1");
        service.ReceiveNCreateRequest(1, 1, DicomUID.ModalityPerformedProcedureStepSOPClass, instance, Dataset(DicomTags.AccessionNumber, DicomTags.PerformedProcedureStepID));
        service.ReceiveNSetRequest(1, 2, DicomUID.ModalityPerformedProcedureStepSOPClass, instance, Dataset(DicomTags.PerformedProcedureStepID));
        // When their keys are present, both requests are answered with Success and no dataset.
        Assert.Equal(new[] { ("N-CREATE-RSP", DcmStatus.Success, (DcmDataset)null), ("N-SET-RSP", DcmStatus.Success, (DcmDataset)null) }, service.Responses);
    }

    [Fact]
    public void NCreateAndNSetWithoutTheirKeysAnswerMissingAttribute()
    {
        // MWLService is checked too, and it answers these requests the same way as MPPSService.
        // N-CREATE lacks AccessionNumber and N-SET lacks PerformedProcedureStepID, so each gets
        // MissingAttribute.
        foreach (var service in new DcmServiceBase[] { new MPPSService(), new MWLService() })
        {
            var instance = new DicomUID("2.25.1");
            service.ReceiveNCreateRequest(1, 1, DicomUID.ModalityPerformedProcedureStepSOPClass, instance, Dataset(DicomTags.PerformedProcedureStepID));
            service.ReceiveNSetRequest(1, 2, DicomUID.ModalityPerformedProcedureStepSOPClass, instance, Dataset(DicomTags.AccessionNumber));
            Assert.Equal(new[] { ("N-CREATE-RSP", DcmStatus.MissingAttribute, (DcmDataset)null), ("N-SET-RSP", DcmStatus.MissingAttribute, (DcmDataset)null) }, service.Responses);
        }
    }
}
