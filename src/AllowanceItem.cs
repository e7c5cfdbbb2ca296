namespace STPSendLibrary
{
    /// <summary>
    /// This is one year-to-date allowance of an employee.
    /// </summary>
    public class AllowanceItem
    {
        public string AllowanceType { get; set; }
        public string AllowanceDescription { get; set; }
        public double AllowanceAmount { get; set; }
    }
}
