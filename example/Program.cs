// Example host for DcmServer: it plays the part of mDCM's server (the stand-in of stubs/, no network) and of a modality.
// Run from the repo root: dotnet run --project example -- example/worklist.csv ["NAME*"] [DATE or DATE-DATE]
using Dicom;
using Dicom.Data;
using Dicom.Network;
using Dicom.Network.Server;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

class Program
{
    static void Main(string[] args)
    {
        // Each CSV line needs at least four comma-separated fields: id, name, birth date and
        // treatment date, with both dates as yyyyMMdd. There is no header row and no quoting, so a
        // short line throws IndexOutOfRangeException and a bad date throws FormatException.
        var worklist = new List<WorkListEntity>();
        foreach (var line in File.ReadAllLines(args[0]))
        {
            var fields = line.Split(',');
            worklist.Add(new WorkListEntity { Id = fields[0], PName = fields[1], PBirthday = ParseDate(fields[2]), PTreatmentDate = ParseDate(fields[3]) });
        }
        // The worklist path was already read above, relative to the folder dotnet run started in.
        // From here on, relative paths resolve against the build output folder instead.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        Configure.load();
        Console.WriteLine("DB connection: " + Configure.DBconnectionStr);
        foreach (var port in Configure.ports)
        {
            Console.WriteLine("Port {0}: {1}", port.Key, port.Value);
        }
        foreach (var profile in Configure.profiles)
        {
            Console.WriteLine("Profile {0}: {1}", profile.Key, string.Join(", ", profile.Value.fields.Select(field => field.Key + "=" + field.Value)));
        }
        // Replaces the lookup with a filter over the CSV rows. A trailing '*' is trimmed and the
        // rest is used as a name prefix, and both date bounds are inclusive. For example, DOE*
        // with 20261210-20261213 matches DOE^JOHN treated on 20261211.
        ExtendDicom.GetWorkList = (name, start, end) => worklist.Where(entity => entity.PName.StartsWith(name.TrimEnd('*')) && entity.PTreatmentDate >= start && entity.PTreatmentDate <= end).ToList();

        var mwl = new MWLService();
        // Verification is listed second, so in the stub MWL FIND gets presentation ID 1 and
        // Verification gets 3.
        var association = new DcmAssociate("MODALITY", DicomUID.ModalityWorklistInformationModelFIND, DicomUID.VerificationSOPClass);
        mwl.ReceiveAssociateRequest(association);
        mwl.ReceiveCEchoRequest(association.FindAbstractSyntax(DicomUID.VerificationSOPClass), 1, DcmPriority.Medium);
        var query = new DcmDataset(null);
        if (args.Length > 1)
        {
            query.AddElementWithValue(DicomTags.PatientsName, args[1]);
        }
        var steps = new DcmItemSequence(DicomTags.ScheduledProcedureStepSequence);
        var step = new DcmItemSequenceItem();
        // The date argument is passed as typed. The tests show a range open on one side, such as
        // 20261210-, filled in as 00010101 or 99991231.
        step.Dataset.AddElementWithValue(DicomTags.ScheduledProcedureStepStartDate, args.Length > 2 ? args[2] : "");
        steps.AddSequenceItem(step);
        query.AddItem(steps);
        mwl.ReceiveCFindRequest(association.FindAbstractSyntax(DicomUID.ModalityWorklistInformationModelFIND), 2, DcmPriority.Medium, query);
        Print("MWL", mwl);

        var mpps = new MPPSService();
        association = new DcmAssociate("MODALITY", DicomUID.ModalityPerformedProcedureStepSOPClass, DicomUID.VerificationSOPClass);
        mpps.ReceiveAssociateRequest(association);
        // If there is no Pending answer, FirstOrDefault returns a default tuple whose Dataset is
        // null, so the MPPS requests below are skipped instead of failing.
        var item = mwl.Responses.FirstOrDefault(response => response.Status == DcmStatus.Pending).Dataset;
        if (item != null)
        {
            byte presentationID = association.FindAbstractSyntax(DicomUID.ModalityPerformedProcedureStepSOPClass);
            // Ticks make the instance UID differ between runs. N-CREATE and N-SET share it, so
            // both name the same procedure step.
            var instance = new DicomUID("2.25." + DateTime.Now.Ticks);
            var create = new DcmDataset(null);
            // The first pending answer must carry AccessionNumber; otherwise GetElement returns
            // null and this line throws.
            create.AddElementWithValue(DicomTags.AccessionNumber, item.GetElement(DicomTags.AccessionNumber).GetValueString());
            create.AddElementWithValue(DicomTags.PerformedProcedureStepID, "1");
            mpps.ReceiveNCreateRequest(presentationID, 1, DicomUID.ModalityPerformedProcedureStepSOPClass, instance, create);
            var set = new DcmDataset(null);
            set.AddElementWithValue(DicomTags.PerformedProcedureStepID, "1");
            mpps.ReceiveNSetRequest(presentationID, 2, DicomUID.ModalityPerformedProcedureStepSOPClass, instance, set);
        }
        Print("MPPS", mpps);
    }

    static DateTime ParseDate(string date)
    {
        return DateTime.ParseExact(date, "yyyyMMdd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Prints one line per recorded response, followed by its dataset, if any, indented four
    /// spaces.
    /// </summary>
    static void Print(string name, DcmServiceBase service)
    {
        foreach (var response in service.Responses)
        {
            Console.WriteLine("{0} {1} {2}", name, response.Command, response.Status);
            if (response.Dataset != null)
            {
                Print(response.Dataset, "    ");
            }
        }
    }

    /// <summary>
    /// Elements come out in ascending tag order from the dataset's sorted list. A sequence prints
    /// its tag, then each item's dataset one level deeper; every other item is cast to DcmElement.
    /// </summary>
    static void Print(DcmDataset dataset, string indent)
    {
        foreach (var item in dataset.Elements)
        {
            if (item is DcmItemSequence sequence)
            {
                Console.WriteLine(indent + item.Tag);
                foreach (var sequenceItem in sequence.SequenceItems)
                {
                    Print(sequenceItem.Dataset, indent + "    ");
                }
            }
            else
            {
                Console.WriteLine("{0}{1} {2}", indent, item.Tag, ((DcmElement)item).GetValueString());
            }
        }
    }
}
