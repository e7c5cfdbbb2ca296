using System;

namespace STPSendLibrary
{
    /// <summary>
    /// This is one employment termination payment of an employee, one per code and payment date.
    /// </summary>
    public class ETPItem
    {
        public string ETPCode { get; set; }
        public DateTime PayeeETPPaymentDate { get; set; }
        public double PayeeTerminationPaymentTaxFreeComponent { get; set; }
        public double PayeeTerminationTaxableComponent { get; set; }
        public double PayeeTotalETPPAYGWAmount { get; set; }
    }
}
