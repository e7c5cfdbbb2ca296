/*
 * Sets up an STPSend object, signs in, queues one employer pay event with two employees and their
 * wage and super amounts, posts the queue, and prints any error text together with SendString's
 * result. Every call shares one error string by ref. The order matters: set-up comes before the
 * event, the event before its employees, and each employee before its amounts.
 */
using STPSendLibrary;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Example
{
    /// <summary>
    /// This makes a payroll program's calls in their order: set up, sign in, queue one employer
    /// event with two employees, send, and print the server's reply. Its one argument is the STP
    /// API's endpoint, e.g. http://127.0.0.1:5080/api/STPEvent
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            string error = "";
            STPSend stp = new STPSend();
            // args[0] must be given, or this line throws. The token cache file has a fixed name in
            // the temp folder, so later runs on the same machine share it.
            stp.SingleTouchInit(args[0], new[] { "openid" }, "example-client-id", "example.onmicrosoft.com", "example", "B2C_1_signin",
                true, "Pat Payroll", false, "", "", "", "8080", Path.Combine(Path.GetTempPath(), "stp-example-tokens.json"), ref error);
            await stp.MySignIn2();

            // The event's two amounts are the sums of the employee amounts below: 4200 = 2200 +
            // 2000 and 980 = 500 + 480.
            stp.SingleTouchAddPayEvent("51824753556", "Example Pty Ltd", "", "", "", 4200m, 980m, "EXAMPLE", DateTime.Today, DateTime.Today,
                "RUN-0001", false, false, true, "Pat Payroll", ref error);
            // Both TFNs pass the STP API's check. For example, 123456782 has a weighted sum of
            // 253, which is 23 × 11.
            stp.SingleTouchAddPayEventEmployeePayment("51824753556", "E001", "123456782", "", "Citizen", "Jane", "", new DateTime(1990, 5, 1), new DateTime(2020, 1, 6), null,
                "1 Main St", "", "Sydney", "NSW", "2000", "AU", "jane@example.com", "0400000000", DateTime.Today.AddDays(-6), DateTime.Today, false, ref error);
            stp.SingleTouchAddPayEventEmployeeWageAmounts("51824753556", "E001", 2200m, 500m, 0, 0, 0, 0, 0, 0, ref error);
            stp.SingleTouchAddPayEventEmployeeSuperAmounts("51824753556", "E001", 253m, 0, 2200m, ref error);
            stp.SingleTouchAddPayEventEmployeePayment("51824753556", "E002", "865414088", "", "Smith", "John", "", new DateTime(1985, 3, 9), new DateTime(2018, 7, 2), null,
                "2 High St", "", "Perth", "WA", "6000", "AU", "john@example.com", "0400000001", DateTime.Today.AddDays(-6), DateTime.Today, false, ref error);
            stp.SingleTouchAddPayEventEmployeeWageAmounts("51824753556", "E002", 2000m, 480m, 0, 0, 0, 0, 0, 0, ref error);
            stp.SingleTouchAddPayEventEmployeeSuperAmounts("51824753556", "E002", 230m, 0, 2000m, ref error);

            await stp.MySingleTouchSendMessage();
            Console.WriteLine(error + stp.SendString());
        }
    }
}
