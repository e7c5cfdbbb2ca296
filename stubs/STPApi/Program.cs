// Stand-in for the STP API server that STPSend posts pay events to. It takes POST
// <address>api/STPEvent with a Bearer token and a JSON list of pay events, checks each employee,
// and answers with stpResponse's JSON. Start it with the address to listen on, e.g.
// dotnet run --project stubs/STPApi -- http://127.0.0.1:5080/
using Newtonsoft.Json;
using STPSendLibrary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace STPApi
{
    /// <summary>
    /// This listens on the address given and answers each post of pay events.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("STP API stand-in listening on " + args[0]);
            Serve(listener).Wait();
        }

        /// <summary>
        /// This answers requests on a started listener until the listener is stopped.
        /// </summary>
        public static async Task Serve(HttpListener listener)
        {
            while (true)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                Answer(context);
            }
        }

        /// <summary>
        /// This answers 401 without a Bearer token, 400 with a line for each fault or for an empty
        /// list, and otherwise 200 with a line for each event.
        /// </summary>
        private static void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string authorization = request.Headers["Authorization"] ?? "";
            List<string> lines = new List<string>();
            List<STPEventViewModel> events = null;
            int status = 200;

            if (request.HttpMethod != "POST" || !request.Url.AbsolutePath.EndsWith("/api/STPEvent", StringComparison.OrdinalIgnoreCase))
            {
                status = 404;
                lines.Add("Not found: " + request.HttpMethod + " " + request.Url.AbsolutePath);
            }
            else if (!authorization.StartsWith("Bearer ") || authorization.Trim().Length == "Bearer".Length)
            {
                status = 401;
                lines.Add("No Bearer token was sent.");
            }
            else
            {
                try
                {
                    using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    {
                        events = JsonConvert.DeserializeObject<List<STPEventViewModel>>(reader.ReadToEnd());
                    }
                }
                catch (JsonException ex)
                {
                    lines.Add("The body is not a list of pay events: " + ex.Message);
                }

                if (events == null || events.Count == 0)
                {
                    lines.Add("No pay events were posted.");
                }
                else
                {
                    foreach (STPEventViewModel objEvent in events)
                    {
                        foreach (STPEventEmpViewModel objEmp in objEvent.EventRecords)
                        {
                            lines.AddRange(EmployeeFaults(objEmp).Select(x => $"{objEvent.OrgABN} {objEmp.PayeePayrollID}: {x}"));
                        }
                    }
                }

                if (lines.Count > 0)
                {
                    status = 400;
                }
                else
                {
                    lines.AddRange(events.Select(x => $"{x.OrgABN}: {x.EventRecords.Count} employee(s) received"));
                }
            }

            stpResponse objResponse = new stpResponse
            {
                StatusCode = status,
                LogMessages = string.Join("<br/>", lines),
                InfoMessages = events == null ? "" : $"{events.Count} event(s), {events.Sum(x => x.EventRecords.Count)} employee(s) posted"
            };
            byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(objResponse));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        /// <summary>
        /// This lists what the employee lacks: payroll ID, first and family name, a valid TFN, and a
        /// period start or end date, neither in the future.
        /// </summary>
        private static IEnumerable<string> EmployeeFaults(STPEventEmpViewModel objEmp)
        {
            if (string.IsNullOrWhiteSpace(objEmp.PayeePayrollID)) yield return "payroll ID is missing";
            if (string.IsNullOrWhiteSpace(objEmp.PayeeFirstName)) yield return "first name is missing";
            if (string.IsNullOrWhiteSpace(objEmp.PayeeFamilyName)) yield return "family name is missing";
            if (!IsValidTfn(objEmp.PayeeTFN)) yield return $"TFN {objEmp.PayeeTFN} is not valid";
            if (objEmp.PeriodStartDate == null && objEmp.PeriodEndDate == null) yield return "period start or end date is missing";
            if (objEmp.PeriodStartDate?.Date > DateTime.Today) yield return "period start date is in the future";
            if (objEmp.PeriodEndDate?.Date > DateTime.Today) yield return "period end date is in the future";
        }

        /// <summary>
        /// A TFN is valid when it has nine digits whose sum, weighted 1, 4, 3, 7, 5, 8, 6, 9, 10,
        /// divides by 11.
        /// </summary>
        private static bool IsValidTfn(string tfn)
        {
            string digits = (tfn ?? "").Replace(" ", "");
            int[] weights = { 1, 4, 3, 7, 5, 8, 6, 9, 10 };
            return digits.Length == 9 && digits.All(char.IsDigit) && weights.Select((w, i) => w * (digits[i] - '0')).Sum() % 11 == 0;
        }
    }
}
