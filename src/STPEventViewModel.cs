using System;
using System.Collections.Generic;

namespace STPSendLibrary
{
    /// <summary>
    /// This is one employer's pay event, keyed by ABN, with its employee records. A send posts a
    /// list of these as JSON.
    /// </summary>
    public class STPEventViewModel
    {
        public string OrgABN { get; set; }
        public string OrgName { get; set; }
        public string BranchID { get; set; }
        public string BMSID { get; set; }
        public string PayrollGroupID { get; set; }
        public DateTime EventDate { get; set; }
        public DateTime PaymentDate { get; set; }
        public string PayrollTrxID { get; set; }
        public bool IsUpdate { get; set; }
        public bool IsFullFileReplacement { get; set; }
        public string DeclarationAcceptedBy { get; set; }
        public double EmployerPeriodW1 { get; set; }
        public double EmployerPeriodW2 { get; set; }
        public string ProductID { get; set; }
        public List<STPEventEmpViewModel> EventRecords { get; set; } = new List<STPEventEmpViewModel>();
    }
}
