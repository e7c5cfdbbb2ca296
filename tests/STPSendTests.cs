/*
 * Runs STPSend's set-up, queueing and sign-in calls, then checks the view models and sign-in state
 * they leave behind. The helpers build an initialised object, a fresh cache path, and one event or
 * employee with fixed values, so each test varies only what it checks. Each test takes its own new
 * cache path, so no sign-in carries over between tests.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace STPSendLibrary.Tests
{
    /// <summary>
    /// These run the set-up, queueing and sign-in jobs through STPSend as a payroll program calls
    /// it.
    /// </summary>
    public class STPSendTests
    {
        /// <summary>
        /// Fails the test with the returned error text when set-up returns false, so later asserts
        /// can assume a ready object. Objects given the same dsfPath share sign-in state, which the
        /// last test relies on.
        /// </summary>
        internal static STPSend Initialised(string apiEndPoint, bool hasBeenAccepted, string dsfPath)
        {
            string error = "";
            STPSend stp = new STPSend();
            Assert.True(stp.SingleTouchInit(apiEndPoint, new[] { "openid" }, "client", "test.onmicrosoft.com", "test", "B2C_1_signin",
                hasBeenAccepted, "Pat Payroll", false, "", "", "", "8080", dsfPath, ref error), error);
            return stp;
        }

        /// <summary>
        /// A new GUID name gives each caller a file path that no other test uses. The file itself
        /// is not created here.
        /// </summary>
        internal static string NewCachePath()
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        }

        /// <summary>
        /// The first test reads this call's first amount back as EmployerPeriodW1.
        /// </summary>
        internal static bool AddEvent(STPSend stp, string abn, string name, ref string error)
        {
            return stp.SingleTouchAddPayEvent(abn, name, "B1", "BMS1", "G1", 100m, 20m, "P1", DateTime.Today, DateTime.Today,
                "T1", false, false, true, "Pat Payroll", ref error);
        }

        /// <summary>
        /// The dates of birth, commencement and cessation are left null, and the pay period runs
        /// from six days ago to today, so no date lies in the future.
        /// </summary>
        internal static bool AddEmployee(STPSend stp, string abn, string payrollID, string tfn, string firstName, ref string error)
        {
            return stp.SingleTouchAddPayEventEmployeePayment(abn, payrollID, tfn, "", "Citizen", firstName, "", null, null, null,
                "", "", "", "", "", "", "", "", DateTime.Today.AddDays(-6), DateTime.Today, false, ref error);
        }

        [Fact]
        public void AddPayEventKeepsOneEventPerAbnAndNeedsSetUp()
        {
            string error = "";
            STPSend stp = Initialised("http://localhost/api/STPEvent", true, NewCachePath());
            Assert.True(AddEvent(stp, "111", "First", ref error), error);
            Assert.True(AddEvent(stp, "222", "Second", ref error), error);
            // A second call for ABN 111 replaces that event's values in place instead of adding a
            // third event, so index 0 still holds ABN 111.
            Assert.True(stp.SingleTouchAddPayEvent("111", "Renamed", "B2", "BMS2", "G2", 300m, 60m, "P2", DateTime.Today, DateTime.Today,
                "T2", true, false, true, "Sam Payroll", ref error), error);

            Assert.Equal(2, stp.STPEvents.Count);
            STPEventViewModel objEvent = stp.STPEvents[0];
            Assert.Equal(("Renamed", 300d, "T2", true, "Sam Payroll"), (objEvent.OrgName, objEvent.EmployerPeriodW1, objEvent.PayrollTrxID, objEvent.IsUpdate, objEvent.DeclarationAcceptedBy));

            string notSetUpError = "";
            // An object that was never set up refuses an event and reports
            // STPExceptionSTPEventIsNull.
            Assert.False(AddEvent(new STPSend(), "111", "First", ref notSetUpError));
            Assert.Contains(STPSend.STPExceptionSTPEventIsNull, notSetUpError);
        }

        [Fact]
        public void EmployeePaymentKeepsOneRecordPerPayrollID()
        {
            string error = "";
            STPSend stp = Initialised("http://localhost/api/STPEvent", true, NewCachePath());
            AddEvent(stp, "111", "First", ref error);
            Assert.True(AddEmployee(stp, "111", "E1", "123456782", "Jane", ref error), error);
            Assert.True(AddEmployee(stp, "111", "E2", "865414088", "John", ref error), error);
            // Repeating payroll ID E1 replaces Jane's record where it stood, so the order stays E1
            // then E2, and the names read Janet, John.
            Assert.True(AddEmployee(stp, "111", "E1", "123456782", "Janet", ref error), error);

            Assert.Equal(new[] { "Janet", "John" }, stp.STPEvents[0].EventRecords.ConvertAll(x => x.PayeeFirstName));

            string noEventError = "";
            // ABN 999 has no event, so this call gives the same error as an object that was never
            // set up.
            Assert.False(AddEmployee(stp, "999", "E1", "123456782", "Jane", ref noEventError));
            Assert.Contains(STPSend.STPExceptionSTPEventIsNull, noEventError);
        }

        [Fact]
        public void AmountCallsAndOnboardingSetTheEmployeeValues()
        {
            string error = "";
            STPSend stp = Initialised("http://localhost/api/STPEvent", true, NewCachePath());
            AddEvent(stp, "111", "First", ref error);
            AddEmployee(stp, "111", "E1", "123456782", "Jane", ref error);
            Assert.True(stp.SingleTouchAddPayEventEmployeeWageAmounts("111", "E1", 1000m, 200m, 0, 0, 0, 0, 0, 0, ref error), error);
            Assert.True(stp.SingleTouchAddPayEventEmployeeSuperAmounts("111", "E1", 95m, 10m, 1000m, ref error), error);
            Assert.True(stp.SingleTouchAddPayEventEmployeeBusinessAndPersonalServicesIncomeAmounts("111", "E1", 300m, 60m, ref error), error);
            Assert.True(stp.SingleTouchAddPayEventEmployeeForeignEmploymentIncomeAmounts("111", "E1", 400m, 80m, 40m, ref error), error);
            Assert.True(stp.SingleTouchAddPayEventEmployeeJointPetroleumDevelopmentAreaAmounts("111", "E1", 500m, 50m, 100m, ref error), error);
            Assert.True(stp.SingleTouchAddPayEventEmployeeLumpSumAmounts("111", "E1", "R", 600m, 700m, 0, 0, ref error), error);
            // This zero lump sum call still succeeds, and the values asserted below show that it
            // leaves 600 and 700 from the call above.
            Assert.True(stp.SingleTouchAddPayEventEmployeeLumpSumAmounts("111", "E1", "R", 0, 0, 0, 0, ref error), error);
            Assert.True(stp.SingleTouchAddPayEventEmployeeVoluntaryAgreementAmounts("111", "E1", 800m, 160m, ref error), error);
            Assert.True(stp.SingleTouchAddPayEventEmployeeWorkingHolidayMakerAmounts("111", "E1", 900m, 135m, ref error), error);
            Assert.True(stp.SingleTouchAddPayEventEmployeeOnboarding("111", "E1", "F", "R", true, false, false, true, DateTime.Today, true, ref error), error);

            STPEventEmpViewModel emp = stp.STPEvents[0].EventRecords[0];
            // Each amount call is checked by its first amount only, which lands in the gross or
            // first payment field of its group.
            Assert.Equal(new double[] { 1000, 95, 300, 400, 500, 600, 700, 800, 900 }, new[] { emp.PayeeGrossPayments, emp.SuperGuaranteeAmount,
                emp.PayeeLabourHireGrossPayment, emp.PayeeGrossPaymentsForeignEmployment, emp.PayeeGrossPaymentsJPDAForeignEmployment,
                emp.PayeeLumpSumPaymentA, emp.PayeeLumpSumPaymentB, emp.PayeeVoluntaryAgreementGrossPayment, emp.PayeeWorkingHolidayMakerGrossPayment });
            Assert.Equal(("F", "R", true, true), (emp.PayeeEmploymentTypeCode, emp.PayeeResidencyStatus, emp.PayeeStudentLoanIndicator, emp.PayeeDeclarationAcceptanceIndicator));

            string notAddedError = "";
            // An amount call for a payroll ID that has not been added fails and names the employee
            // in the error.
            Assert.False(stp.SingleTouchAddPayEventEmployeeWageAmounts("111", "E2", 1000m, 200m, 0, 0, 0, 0, 0, 0, ref notAddedError));
            Assert.Contains("Employee: E2", notAddedError);
        }

        [Fact]
        public void AllowancesAppendWhileRepeatDeductionsAndTerminationsAreRefused()
        {
            string error = "";
            DateTime paid = DateTime.Today;
            STPSend stp = Initialised("http://localhost/api/STPEvent", true, NewCachePath());
            AddEvent(stp, "111", "First", ref error);
            AddEmployee(stp, "111", "E1", "123456782", "Jane", ref error);
            Assert.True(stp.SingleTouchAddPayEventEmployeeAllowance("111", "E1", "CD", "Cents per km", 50m, ref error), error);
            // A second CD allowance is added as a new item rather than merged, which gives two
            // allowances.
            Assert.True(stp.SingleTouchAddPayEventEmployeeAllowance("111", "E1", "CD", "Cents per km", 70m, ref error), error);
            Assert.True(stp.SingleTouchAddPayEventEmployeeDeduction("111", "E1", "F", 10m, ref error), error);
            Assert.True(stp.SingleTouchAddPayEventEmployeeTerminationPayment("111", "E1", "R", paid, 100m, 200m, 50m, ref error), error);
            // A termination payment with the same code but the next day's date counts as a new
            // item.
            Assert.True(stp.SingleTouchAddPayEventEmployeeTerminationPayment("111", "E1", "R", paid.AddDays(1), 100m, 200m, 50m, ref error), error);

            string deductionError = "";
            // Only the repeats are refused. The counts below show that the earlier items are kept:
            // two allowances, one deduction and two termination payments.
            Assert.False(stp.SingleTouchAddPayEventEmployeeDeduction("111", "E1", "F", 20m, ref deductionError));
            Assert.Contains("already exists", deductionError);
            string terminationError = "";
            Assert.False(stp.SingleTouchAddPayEventEmployeeTerminationPayment("111", "E1", "R", paid, 1m, 2m, 3m, ref terminationError));
            Assert.Contains("already exists", terminationError);

            STPEventEmpViewModel emp = stp.STPEvents[0].EventRecords[0];
            Assert.Equal((2, 1, 2), (emp.PayeeAllowances.Count, emp.PayeeDeductions.Count, emp.ETPItems.Count));
        }

        [Fact]
        public async Task SignInHoldsAcrossObjectsSharingTheCacheFileUntilSignOut()
        {
            string path = NewCachePath();
            STPSend stp = Initialised("http://localhost/api/STPEvent", true, path);
            // The new cache file holds no user, so the object starts out signed out.
            Assert.False(await stp.MyIsSignedIn());
            Assert.True(await stp.MySignIn2());
            Assert.True(await stp.MyIsSignedIn());
            Assert.Contains("Access Token: ", stp.SendToken());
            // A second object set up with the same path sees the sign-in, since both read the same
            // cache file.
            Assert.True(await Initialised("http://localhost/api/STPEvent", true, path).MyIsSignedIn());

            string result = "";
            // SignOut reports its outcome through the ref string. Afterwards the object stays
            // signed out until SignIn succeeds again.
            stp.SignOut(ref result);
            Assert.Equal("Successfully signed out.", result);
            Assert.False(await stp.MyIsSignedIn());
            Assert.True(await stp.SignIn());
            Assert.True(await stp.MyIsSignedIn());
        }
    }
}
