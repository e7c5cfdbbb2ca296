namespace STPSendLibrary
{
    /// <summary>
    /// This is one year-to-date deduction of an employee, one per type.
    /// </summary>
    public class DeductionItem
    {
        public string DeductionType { get; set; }
        public double DeductionAmount { get; set; }
    }
}
