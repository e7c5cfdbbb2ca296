/*
 * Holds one employee's part of a pay event, both as the queueing calls fill it in and as the STP
 * API reads it from JSON. Records within an event are matched by PayeePayrollID, so a second
 * payment call with the same ID replaces that record where it stands. Amounts are stored as
 * doubles, though the calls that set them take decimals.
 */
using System;
using System.Collections.Generic;

namespace STPSendLibrary
{
    /// <summary>
    /// This is one employee's record within an employer's pay event: details, year-to-date
    /// amounts, lists and onboarding values.
    /// </summary>
    public class STPEventEmpViewModel
    {
        public string PayeePayrollID { get; set; }
        /// <summary>
        /// The STP API checks this with IsValidTfn. For example, 123456782 passes because its
        /// weighted sum is 253 = 23 × 11, while a null or eight-digit value fails.
        /// </summary>
        public string PayeeTFN { get; set; }
        public string ContractorABN { get; set; }
        public string PayeeFamilyName { get; set; }
        public string PayeeFirstName { get; set; }
        public string PayeeOtherName { get; set; }
        /// <summary>
        /// These three dates are nullable so that an unknown date can be left out; the example
        /// passes null for both employees' cessation dates.
        /// </summary>
        public DateTime? PayeeDateOfBirth { get; set; }
        public DateTime? PayeeCommencementDate { get; set; }
        public DateTime? PayeeCessationDate { get; set; }
        public string PayeeAddressLine1 { get; set; }
        public string PayeeAddressLine2 { get; set; }
        public string PayeeSuburb { get; set; }
        public string PayeeState { get; set; }
        public string PayeePostcode { get; set; }
        public string PayeeCountry { get; set; }
        public string PayeeEmail { get; set; }
        public string PayeePhone { get; set; }
        /// <summary>
        /// The STP API needs at least one of the two period dates and refuses either one when its
        /// date falls after today.
        /// </summary>
        public DateTime? PeriodStartDate { get; set; }
        public DateTime? PeriodEndDate { get; set; }
        public bool FinalEventIndicator { get; set; }

        public double PayeeGrossPayments { get; set; }
        public double PayeeTotalINBPAYGWAmount { get; set; }
        public double PayeeCDEPPaymentAmount { get; set; }
        public double PayeeExemptForeignIncomeAmount { get; set; }
        public double PayeeRFBTaxableAmount { get; set; }
        public double PayeeRFBExemptAmount { get; set; }
        public double PayeeOtherSpecifiedGrossPayments { get; set; }
        public double PayeeTotalOtherSpecifiedPaymentsPAYGWAmount { get; set; }

        public double SuperGuaranteeAmount { get; set; }
        public double ReportableEmployerSuperContribution { get; set; }
        public double OTEAmount { get; set; }

        public double PayeeLabourHireGrossPayment { get; set; }
        public double PayeeTotalLabourHirePAYGWAmount { get; set; }

        public double PayeeGrossPaymentsForeignEmployment { get; set; }
        public double PayeeTotalFEIPAYGWAmount { get; set; }
        public double PayeeForeignEmploymentIncomeForeignTaxPaid { get; set; }

        public double PayeeGrossPaymentsJPDAForeignEmployment { get; set; }
        public double PayeeJPDAFEIForeignTaxPaid { get; set; }
        public double PayeeTotalFEIJPDAPAYGWAmount { get; set; }

        /// <summary>
        /// The lump sum A type is held apart from its amount. The tests expect a later lump sum
        /// call with zero amounts to leave A at 600 and B at 700.
        /// </summary>
        public string PayeeLumpSumPaymentAType { get; set; }
        public double PayeeLumpSumPaymentA { get; set; }
        public double PayeeLumpSumPaymentB { get; set; }
        public double PayeeLumpSumPaymentD { get; set; }
        public double PayeeLumpSumPaymentE { get; set; }

        public double PayeeVoluntaryAgreementGrossPayment { get; set; }
        public double PayeeVoluntaryAgreementPAYGWAmount { get; set; }

        public double PayeeWorkingHolidayMakerGrossPayment { get; set; }
        public double PayeeWorkingHolidayMakerPAYGWAmount { get; set; }

        public string PayeeEmploymentTypeCode { get; set; }
        public string PayeeResidencyStatus { get; set; }
        public bool PayeeTaxFreeThresholdClaimed { get; set; }
        public bool PayeeHELPIndicator { get; set; }
        public bool PayeeTradeSupportLoanIndicator { get; set; }
        public bool PayeeStudentLoanIndicator { get; set; }
        /// <summary>
        /// This field is not nullable, so a record that never gets onboarding keeps
        /// DateTime.MinValue here.
        /// </summary>
        public DateTime PayeeDeclarationDate { get; set; }
        public bool PayeeDeclarationAcceptanceIndicator { get; set; }

        /// <summary>
        /// Each list starts empty so items can be added at once. Allowances may repeat a type, but
        /// a repeated deduction type is refused, and so is a termination payment with a repeated
        /// code and payment date.
        /// </summary>
        public List<AllowanceItem> PayeeAllowances { get; set; } = new List<AllowanceItem>();
        public List<DeductionItem> PayeeDeductions { get; set; } = new List<DeductionItem>();
        public List<ETPItem> ETPItems { get; set; } = new List<ETPItem>();
    }
}
