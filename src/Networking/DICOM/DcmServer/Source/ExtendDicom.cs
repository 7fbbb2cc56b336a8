/*
 * Static hook points that the host assigns. Each stays null until set, and the worklist query
 * checks GetWorkList for null before calling it.
 */
using Dicom;
using System;
using System.Collections.Generic;
namespace Dicom.Network.Server
{
    public static class ExtendDicom
    {
        public delegate List<WorkListEntity> GetWorkListHandle(string patientName, DateTime startDate, DateTime endDate);
        public delegate string GetPathHandle(WorkListEntity entity);
        public delegate void StoredDicomHandle(WorkListEntity entity);
        public static GetWorkListHandle GetWorkList;
        public static GetPathHandle GetPath;
        public static StoredDicomHandle StoredDicom;
    }
}
