/*
 * One worklist entry: accession id, patient name, birth date, scheduled date.
 */
using System;

namespace Dicom.Network.Server
{
    public class WorkListEntity
    {
        public string Id;
        public string PName;
        public DateTime PBirthday;
        public DateTime PTreatmentDate;
    }
}
