/*
 * Collects payroll reporting data in memory and posts it as JSON to a web API that is protected by
 * an Azure AD B2C sign-in. SingleTouchInit must run first. It stores the endpoint, scopes, proxy
 * and declaration settings, builds the authority and creates the MSAL client that the sign-in and
 * send methods use. The Add methods build a list of events keyed by employer ABN. Each event holds
 * employee records keyed by payroll ID, which later Add calls fill with amounts and items.
 * SingleTouchSendMessage checks the declaration, gets a token silently or interactively, posts the
 * whole list and clears it, and status text is left in GlobalMessage for SendString to return.
 */
using Microsoft.Identity.Client;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;

namespace STPSendLibrary
{

    /// <summary>
    /// Holds one caller's settings, queued events and sign-in client together. Most public methods
    /// report failure through a bool or tuple plus message text instead of throwing, so callers
    /// must check the return value.
    /// </summary>
    public class STPSend : IDisposable
    {
        private string XmlPayload = "";

        /// <summary>
        /// Holds at most one entry per employer ABN, because every Add call looks up by ABN before
        /// adding. The JSON body of a send is this whole list. SingleTouchInit creates it only when
        /// it is null, and SendSTPMessage clears it once a response arrives.
        /// </summary>
        public List<STPEventViewModel> STPEvents;
        /// <summary>
        /// Target URL for SendSTPMessage's POST.
        /// </summary>
        private string ApiEndPoint;
        /// <summary>
        /// The same scope array is passed to every silent, interactive and forced sign-in token
        /// request on _clientApp.
        /// </summary>
        private string[] ApiScopes;
        /// <summary>
        /// Built once in SingleTouchInit from BaseAuthority. It is given to the client constructor
        /// and again to each token call that accepts an authority.
        /// </summary>
        private string Authority;
        /// <summary>
        /// Fills the {tenant} path segment of the authority.
        /// </summary>
        private string Tenant;
        /// <summary>
        /// Fills the {tenant1} host label of the authority.
        /// </summary>
        private string Tenant1;
        private string ClientId;
        /// <summary>
        /// Fills the {policy} segment of the authority. GetUserByPolicy also matches its
        /// lower-cased form against the end of each cached user's decoded identifier.
        /// </summary>
        private string PolicySignUpSignIn;
        /// <summary>
        /// This field and DeclarationAccepted are both checked by SingleTouchSendMessage. A send is
        /// refused unless the flag is true and this name is non-blank.
        /// </summary>
        private string DeclarationAcceptedBy;
        private bool DeclarationAccepted;
        /// <summary>
        /// The three placeholders are replaced in SingleTouchInit and Send. "{tenant}" can never
        /// match inside "{tenant1}", because the closing brace must follow "tenant" directly, so
        /// the order of the Replace calls does not change the result.
        /// </summary>
        private static string BaseAuthority = "https://{tenant1}.b2clogin.com/tfp/{tenant}/{policy}/oauth2/v2.0/authorize";

        /// <summary>
        /// Set whenever a proxy user ID is given. When it is set, those same credentials are
        /// attached to the HTTP handler as server credentials, whether or not a proxy is in use.
        /// </summary>
        private bool UseNetworkAuth;
        private string NwAuthUserID;
        private string NwAuthPassword;

        /// <summary>
        /// When true, both send paths route through "ProxyAddress:ProxyPort". If no proxy user ID
        /// is given, they fall back to the process's default credentials.
        /// </summary>
        private bool UseProxy;
        private string ProxyAuthUserID;
        private string ProxyAuthPassword;
        private string ProxyAddress;
        private string ProxyPort;

        /// <summary>
        /// Last status or error text. Most methods overwrite it, the Add methods set it to the
        /// accumulated error string, and SendString hands it to the caller.
        /// </summary>
        private string GlobalMessage;

        /// <summary>
        /// Set only when IsSignedIn obtains a token. It holds the user name, the local expiry time
        /// and the raw access token, and SendToken returns it.
        /// </summary>
        private string GlobalMessageT;

        private string DSFPath;

        /// <summary>
        /// Created in SingleTouchInit. The sign-in, sign-out, status and send methods all
        /// dereference it, so SingleTouchInit must have succeeded before any of them is called.
        /// </summary>
        private PublicClientApplication _clientApp;


        /// <summary>
        /// Used both when STPEvents is null and when no event exists yet for the given ABN. In
        /// either case it means an earlier set-up call is missing.
        /// </summary>
        public const string STPExceptionSTPEventIsNull = "Please create STP Event object by calling SingleTouchInit() method.";
        /// <summary>
        /// Format arguments are {0} a method label and {1} the payroll ID. The employee Add methods
        /// use it when no employee with that payroll ID exists in the event.
        /// </summary>
        public const string STPExceptionSTPFnFailedToCreate = "Failed to create {0} object. Employee: {1}";
        /// <summary>
        /// Format arguments are {0} the item kind, {1} the duplicate type or code and {2} the
        /// payroll ID. For example, ("EmployeeDeduction", "X", "E1") reads "EmployeeDeduction item
        /// of type X already exists. Employee: E1".
        /// </summary>
        public const string STPExceptionSTPFnItemAlreadyExistsInList = "{0} item of type {1} already exists. Employee: {2}";

        #region Entry Functions

        /// <summary>
        /// Copies every argument into fields, builds the authority and creates the token client. If
        /// any step throws, it appends the details to error and returns false. Calling it again
        /// replaces the settings and the client but keeps the events already queued in STPEvents.
        /// </summary>
        public bool SingleTouchInit(

            // Scopes REQUIRED
            string apiEndPoint,
            string[] apiScopes,

            // Azure Active Directory
            string aadClientId,
            string aadTenant,
            string aadTenant1,                     // AAD B2C tenant
            string aadPolicy,                      // AAD B2C policy

            // REQUIRED
            bool hasBeenAccepted,                   // Value must be = true if the Declaration of Authorisation & correctness has been accepted during initial [Sign in] with use of a web anchor
            string declarationAcceptedBy,           // The name of the individual accepting the Declaration of Authorisation & correctness

            // If proxy authentication required, set the following values, otherwise ignore
            bool useProxy,                          // Is proxy enabled
            string proxyAuthUserID,                 // Can be empty if UNC identity is to be used
            string proxyAuthPassword,               // Can be empty if UNC identity is to be used
            string proxyAddress,                    // Does not need to include the http/https prefix as this is added by the API call internally
            string proxyPort,                        // Use default of 8080 unless told otherwise,

            string DSFPath,
            ref string error
            )
        {
            bool s = true;

            try
            {
                ApiEndPoint = apiEndPoint;
                ApiScopes = apiScopes;

                ClientId = aadClientId;
                Tenant = aadTenant;
                Tenant1 = aadTenant1;
                PolicySignUpSignIn = aadPolicy;
                // Example: Tenant "T", policy "P" and Tenant1 "X" give a host label of X and path
                // segments ".../tfp/T/P/oauth2/v2.0/authorize".
                Authority = BaseAuthority
                            .Replace("{tenant}", Tenant)
                            .Replace("{policy}", PolicySignUpSignIn)
                            .Replace("{tenant1}", Tenant1);
                            
                DeclarationAccepted = hasBeenAccepted;
                DeclarationAcceptedBy = declarationAcceptedBy;

                // The network-auth switch is driven by the proxy user ID, so a proxy user name
                // also becomes the server credential on every send.
                UseNetworkAuth = !String.IsNullOrEmpty(proxyAuthUserID);
                NwAuthUserID = proxyAuthUserID;
                NwAuthPassword = proxyAuthPassword;

                UseProxy = useProxy;
                ProxyAuthUserID = proxyAuthUserID;
                ProxyAuthPassword = proxyAuthPassword;
                ProxyAddress = proxyAddress;
                ProxyPort = proxyPort;

                // Left untouched when it already exists, so re-initialising does not drop events
                // added before.
                if (STPEvents == null) STPEvents = new List<STPEventViewModel>();

                // The token cache comes from TokenCacheHelper.GetUserCache(DSFPath). Silent token
                // calls and GetUserByPolicy work from the users held in this client's cache.
                _clientApp = new PublicClientApplication(ClientId, Authority, TokenCacheHelper.GetUserCache(DSFPath));

                // Turns off authority validation, so the B2C authority built above is used as
                // given.
                _clientApp.ValidateAuthority = false;


            }
            catch (Exception ex)
            {
                // Uses += so messages from several failed calls pile up if the caller reuses the
                // same string. GlobalMessage receives the whole accumulated text, not just this
                // failure.
                error += GetExceptionDetails(ex);
                GlobalMessage = error;
                s = false;
            }


            return s;
        }



        /// <summary>
        /// Creates or updates the event header for one employer. This must precede every employee
        /// Add call for that ABN, because all of them look the event up by ABN and fail without it.
        /// Returns false and appends to error when STPEvents is null.
        /// </summary>
        public bool SingleTouchAddPayEvent(

            // Event Details (must be unique per send)
            string employerABN,
            string employerName, //Just to know who these belong to
            string branchID,
            string bmsID,
            string payrollGroupID,
            decimal w1PeriodAmount,
            decimal w2PeriodAmount,
            string ProductID,
            DateTime eventDate,
            DateTime paymentDate,
            string payrollTrxID,
            bool isUpdate,
            bool isFullFileReplacement,
            bool declarationIsAccepted,
            string declarationAcceptedBy,
            ref string error

            )
        {
            bool s = true;

            try
            {

                if (STPEvents != null)
                {
                    // Matching is exact and case-sensitive string equality, so "12 345" and
                    // "12345" create two separate events.
                    STPEventViewModel objEvent = STPEvents.Find(x => x.OrgABN == employerABN);
                    if (objEvent == null)
                    {
                        // The new event starts with whatever EventRecords the STPEventViewModel
                        // constructor provides. The employee Add methods call Find and Add on that
                        // list directly.
                        objEvent = new STPEventViewModel()
                        {
                            OrgABN = employerABN,
                            OrgName = employerName,
                            BranchID = branchID,
                            BMSID = bmsID,
                            PayrollGroupID = payrollGroupID,
                            EventDate = eventDate,
                            PaymentDate = paymentDate,
                            PayrollTrxID = payrollTrxID,
                            IsUpdate = isUpdate,
                            IsFullFileReplacement = isFullFileReplacement,
                            DeclarationAcceptedBy = declarationAcceptedBy,
                            EmployerPeriodW1 = (double)w1PeriodAmount,
                            EmployerPeriodW2 = (double)w2PeriodAmount,
                            ProductID = ProductID
                        };

                        // Only added when no event for this ABN exists, which keeps one event per
                        // ABN.
                        STPEvents.Add(objEvent);
                    }
                    else
                    {
                        // A repeat call for the same ABN overwrites every header field but keeps
                        // EventRecords, so employees already attached stay in place.
                        objEvent.OrgABN = employerABN;
                        objEvent.OrgName = employerName;
                        objEvent.BranchID = branchID;
                        objEvent.BMSID = bmsID;
                        objEvent.PayrollGroupID = payrollGroupID;
                        objEvent.EventDate = eventDate;
                        objEvent.PaymentDate = paymentDate;
                        objEvent.PayrollTrxID = payrollTrxID;
                        objEvent.IsUpdate = isUpdate;
                        objEvent.IsFullFileReplacement = isFullFileReplacement;
                        objEvent.DeclarationAcceptedBy = declarationAcceptedBy;
                        // Decimal amounts are stored as double through an explicit cast, so 0.1m
                        // becomes the nearest double value, not exactly 0.1. The same conversion
                        // happens in every amount setter below.
                        objEvent.EmployerPeriodW1 = (double)w1PeriodAmount;
                        objEvent.EmployerPeriodW2 = (double)w2PeriodAmount;
                        objEvent.ProductID = ProductID;
                    }
                }
                else
                {
                    // Caught by the handler below, so the caller sees false plus this message, not
                    // an exception.
                    throw new Exception(STPExceptionSTPEventIsNull);
                }

            }
            catch (Exception ex)
            {
                error += GetExceptionDetails(ex);
                GlobalMessage = error;
                s = false;
            }

            return s;
        }



        /// <summary>
        /// Adds or updates one employee's identity, address and pay-period details inside the event
        /// for employerABN. The event must already exist. Every later per-employee Add call finds
        /// the employee by empPayrollID, so this call must come first for each employee.
        /// </summary>
        public bool SingleTouchAddPayEventEmployeePayment(

            // Pay Event EMP Fields
            // Required: PayeePayrollID, PayeeTFN(must be valid), PayeeFirstName, PayeeFamilyName
            // Required: One of the following:     [Neither can be in the future]
            //      Period Start Date - pay period start date for the employee (Monthly: 1st of the month. Weekly: Monday. Etc)         [PayeeStartDate]
            //      Period End Date - pay period end date for the employee (Monthly: Last day of the month. Weekly: Sunday. Etc)        [PayeeEndDate]
            string employerABN,
            string empPayrollID,
            string empTfn,
            string empContractorABN,
            string empFamilyName,
            string empFirstName,
            string empOtherNames,
            DateTime? empDateOfBirth,
            DateTime? empHiredDate,
            DateTime? empTermDate,
            string empAddressLine1,
            string empAddressLine2,
            string empSuburb,
            string empState,
            string empPostCode,
            string empCountry,
            string empEmail,
            string empPhone,
            DateTime? payEventStartDate,
            DateTime? payEventEndDate,
            bool payEventFinalEventIndicator,
            ref string error

            )
        {
            bool s = true;

            try
            {

                if (STPEvents != null)
                {
                    // Without an event for this ABN, the call fails with the init message even
                    // when SingleTouchInit has run. SingleTouchAddPayEvent must be called for the
                    // ABN first.
                    STPEventViewModel objEvent = STPEvents.Find(x => x.OrgABN == employerABN);
                    if (objEvent != null)
                    {

                        bool blnNew = false;
                        // Payroll IDs are unique only within one ABN's event. The same ID under
                        // another ABN is a separate record.
                        STPEventEmpViewModel objEmp = objEvent.EventRecords.Find(x => x.PayeePayrollID == empPayrollID);
                        if (objEmp == null)
                        {
                            objEmp = new STPEventEmpViewModel();
                            // Records that the object is new, so it is appended once, after its
                            // fields are filled.
                            blnNew = true;
                        }

                        if (objEmp != null)
                        {
                            // Every field is assigned on every call, including nulls for the
                            // optional dates. A repeat call therefore replaces earlier values
                            // instead of merging with them.
                            objEmp.PayeePayrollID = empPayrollID;
                            objEmp.PayeeTFN = empTfn;
                            objEmp.ContractorABN = empContractorABN;
                            objEmp.PayeeFamilyName = empFamilyName;
                            objEmp.PayeeFirstName = empFirstName;
                            objEmp.PayeeOtherName = empOtherNames;
                            objEmp.PayeeDateOfBirth = empDateOfBirth;
                            objEmp.PayeeCommencementDate = empHiredDate;
                            objEmp.PayeeCessationDate = empTermDate;
                            objEmp.PayeeAddressLine1 = empAddressLine1;
                            objEmp.PayeeAddressLine2 = empAddressLine2;
                            objEmp.PayeeSuburb = empSuburb;
                            objEmp.PayeeState = empState;
                            objEmp.PayeePostcode = empPostCode;
                            objEmp.PayeeCountry = empCountry;
                            objEmp.PayeeEmail = empEmail;
                            objEmp.PayeePhone = empPhone;
                            objEmp.PeriodStartDate = payEventStartDate;
                            objEmp.PeriodEndDate = payEventEndDate;
                            objEmp.FinalEventIndicator = payEventFinalEventIndicator;
                        }
                        else
                        {
                            throw new Exception($"Failed to create STPEventEEViewModel object. Employee: {empPayrollID} TFN {empTfn} {(!string.IsNullOrWhiteSpace(empContractorABN) ? $"ABN {empContractorABN}" : "")}");
                        }

                        // For an existing employee the object is already in the list and has been
                        // updated in place, so adding it again would duplicate it.
                        if (blnNew)
                        {
                            objEvent.EventRecords.Add(objEmp);
                        }
                    }
                    else
                    {
                        // Reached when SingleTouchAddPayEvent has not been called for this ABN.
                        throw new Exception(STPExceptionSTPEventIsNull);
                    }
                }
                else
                {
                    throw new Exception(STPExceptionSTPEventIsNull);
                }

            }
            catch (Exception ex)
            {
                error += GetExceptionDetails(ex);
                GlobalMessage = error;
                s = false;
            }

            return s;
        }



        /// <summary>
        /// Appends one allowance item to an existing employee. The employee must already have been
        /// added by SingleTouchAddPayEventEmployeePayment.
        /// </summary>
        public bool SingleTouchAddPayEventEmployeeAllowance(
            string employerABN,
            string empPayrollID,
            string allowanceType,                                               // A valid ATO type is required
            string allowanceDescription,
            decimal allowanceYTDAmount,
            ref string error

            )
        {
            bool s = true;

            try
            {

                if (STPEvents != null)
                {
                    STPEventViewModel objEvent = STPEvents.Find(x => x.OrgABN == employerABN);
                    if (objEvent != null)
                    {

                        // The employee is looked up within this ABN's event. With no match the call
                        // fails, so the employee must already have been added.
                        STPEventEmpViewModel objEmp = objEvent.EventRecords.Find(x => x.PayeePayrollID == empPayrollID);

                        if (objEmp != null)
                        {
                            // Unlike deductions and termination payments, allowances are not
                            // checked for an existing item of the same type. Calling this twice
                            // with the same type leaves two items in the list.
                            objEmp.PayeeAllowances.Add(new AllowanceItem
                            {
                                AllowanceType = allowanceType,
                                AllowanceDescription = allowanceDescription,
                                AllowanceAmount = (double)allowanceYTDAmount
                            });
                        }
                        else
                        {
                            // The message says "Failed to create", but this branch is reached when
                            // no employee with this payroll ID exists in the ABN's event.
                            throw new Exception(string.Format(STPExceptionSTPFnFailedToCreate, "SingleTouchAddEventEmployeeAllowance", empPayrollID));
                        }
                    }
                    else
                    {
                        throw new Exception(STPExceptionSTPEventIsNull);
                    }
                }
                else
                {
                    throw new Exception(STPExceptionSTPEventIsNull);
                }

            }
            catch (Exception ex)
            {
                error += GetExceptionDetails(ex);
                GlobalMessage = error;
                s = false;
            }

            return s;
        }



        /// <summary>
        /// Adds one deduction item to an existing employee and rejects a second item of the same
        /// type.
        /// </summary>
        public bool SingleTouchAddPayEventEmployeeDeduction(
            string employerABN,
            string empPayrollID,
            string deductionType,                                               // A valid ATO type is required
            decimal deductionYTDAmount,
            ref string error
            )
        {
            bool s = true;

            try
            {

                if (STPEvents != null)
                {
                    STPEventViewModel objEvent = STPEvents.Find(x => x.OrgABN == employerABN);
                    if (objEvent != null)
                    {

                        STPEventEmpViewModel objEmp = objEvent.EventRecords.Find(x => x.PayeePayrollID == empPayrollID);

                        if (objEmp != null)
                        {
                            // Example: after type "X" has been added for employee "E1", a second
                            // "X" throws, the method returns false and the first item is kept
                            // unchanged. Matching is case-sensitive.
                            if (objEmp.PayeeDeductions.Find(x => x.DeductionType == deductionType) != null) throw new Exception(string.Format(STPExceptionSTPFnItemAlreadyExistsInList, "EmployeeDeduction", deductionType, empPayrollID));

                            objEmp.PayeeDeductions.Add(new DeductionItem
                            {
                                DeductionType = deductionType,
                                DeductionAmount = (double)deductionYTDAmount
                            });
                        }
                        else
                        {
                            throw new Exception(string.Format(STPExceptionSTPFnFailedToCreate, "SingleTouchAddEventEmployeeDeduction", empPayrollID));
                        }
                    }
                    else
                    {
                        throw new Exception(STPExceptionSTPEventIsNull);
                    }
                }
                else
                {
                    throw new Exception(STPExceptionSTPEventIsNull);
                }

            }
            catch (Exception ex)
            {
                error += GetExceptionDetails(ex);
                GlobalMessage = error;
                s = false;
            }

            return s;
        }

        /// <summary>
        /// Sets the employee's year-to-date gross, withholding and other wage figures. Each call
        /// replaces the figures stored before.
        /// </summary>
        public bool SingleTouchAddPayEventEmployeeWageAmounts(
            string employerABN,
            string empPayrollID,
            decimal empGrossPayYTDAmount,
            decimal empPAYGWTaxYTDAmount,
            decimal empCDEPYTDAmount,
            decimal empExemptForeignEmploymentIncomeYTDAmount,
            decimal empRFBTaxableYTDAmount,
            decimal empRFBExemptYTDAmount,
            decimal empOtherSpecifiedGrossPaymentYTDAmount,
            decimal empTotalOtherSpecifiedPaymentsPAYGWTaxYTDAmount,
            ref string error
            )
        {
            bool s = true;

            try
            {

                if (STPEvents != null)
                {
                    STPEventViewModel objEvent = STPEvents.Find(x => x.OrgABN == employerABN);
                    if (objEvent != null)
                    {

                        STPEventEmpViewModel objEmp = objEvent.EventRecords.Find(x => x.PayeePayrollID == empPayrollID);

                        if (objEmp != null)
                        {
                            //Set all add/replace values
                            objEmp.PayeeGrossPayments = (double)empGrossPayYTDAmount;
                            // The fields are assigned, not added to. Calling twice with 100 then
                            // 50 leaves 50, so each call must pass the full year-to-date total.
                            objEmp.PayeeTotalINBPAYGWAmount = (double)empPAYGWTaxYTDAmount;
                            objEmp.PayeeCDEPPaymentAmount = (double)empCDEPYTDAmount;
                            objEmp.PayeeExemptForeignIncomeAmount = (double)empExemptForeignEmploymentIncomeYTDAmount;
                            objEmp.PayeeRFBTaxableAmount = (double)empRFBTaxableYTDAmount;
                            objEmp.PayeeRFBExemptAmount = (double)empRFBExemptYTDAmount;
                            objEmp.PayeeOtherSpecifiedGrossPayments = (double)empOtherSpecifiedGrossPaymentYTDAmount;
                            objEmp.PayeeTotalOtherSpecifiedPaymentsPAYGWAmount = (double)empTotalOtherSpecifiedPaymentsPAYGWTaxYTDAmount;
                        }
                        else
                        {
                            throw new Exception(string.Format(STPExceptionSTPFnFailedToCreate, "SingleTouchAddEventEmployeeWageAmounts", empPayrollID));
                        }
                    }
                    else
                    {
                        throw new Exception(STPExceptionSTPEventIsNull);
                    }
                }
                else
                {
                    throw new Exception(STPExceptionSTPEventIsNull);
                }

            }
            catch (Exception ex)
            {
                error += GetExceptionDetails(ex);
                GlobalMessage = error;
                s = false;
            }

            return s;
        }

        /// <summary>
        /// Sets the employee's super guarantee, additional employer contribution and ordinary-time
        /// earnings totals. A repeat call replaces the earlier values.
        /// </summary>
        public bool SingleTouchAddPayEventEmployeeSuperAmounts(
            string employerABN,
            string empPayrollID,
            decimal employerSGCYTDAmount,
            decimal employerAdditionalYTDAmount,
            decimal empOrdTimeEarningsYTDAmount,
            ref string error
            )
        {
            bool s = true;

            try
            {

                if (STPEvents != null)
                {
                    STPEventViewModel objEvent = STPEvents.Find(x => x.OrgABN == employerABN);
                    if (objEvent != null)
                    {

                        STPEventEmpViewModel objEmp = objEvent.EventRecords.Find(x => x.PayeePayrollID == empPayrollID);

                        if (objEmp != null)
                        {
                            //Set all add/replace values
                            objEmp.SuperGuaranteeAmount = (double)employerSGCYTDAmount;
                            // The "additional" argument is stored in
                            // ReportableEmployerSuperContribution, and ordinary-time earnings go
                            // to OTEAmount.
                            objEmp.ReportableEmployerSuperContribution = (double)employerAdditionalYTDAmount;
                            objEmp.OTEAmount = (double)empOrdTimeEarningsYTDAmount;
                        }
                        else
                        {
                            throw new Exception(string.Format(STPExceptionSTPFnFailedToCreate, "SingleTouchAddEventEmployeeSuperAmounts", empPayrollID));
                        }
                    }
                    else
                    {
                        throw new Exception(STPExceptionSTPEventIsNull);
                    }
                }
                else
                {
                    throw new Exception(STPExceptionSTPEventIsNull);
                }

            }
            catch (Exception ex)
            {
                error += GetExceptionDetails(ex);
                GlobalMessage = error;
                s = false;
            }

            return s;
        }


        /// <summary>
        /// Sets the employee's labour-hire gross and withholding totals. A repeat call overwrites
        /// the earlier values.
        /// </summary>
        public bool SingleTouchAddPayEventEmployeeBusinessAndPersonalServicesIncomeAmounts(
            string employerABN,
            string empPayrollID,
            decimal empLabourHireGrossPayYTDAmount,
            decimal empLabourHirePAYGWTaxYTDAmount,
            ref string error
            )
        {
            bool s = true;

            try
            {

                if (STPEvents != null)
                {
                    STPEventViewModel objEvent = STPEvents.Find(x => x.OrgABN == employerABN);
                    if (objEvent != null)
                    {

                        STPEventEmpViewModel objEmp = objEvent.EventRecords.Find(x => x.PayeePayrollID == empPayrollID);

                        if (objEmp != null)
                        {
                            //Set all add/replace values
                            objEmp.PayeeLabourHireGrossPayment = (double)empLabourHireGrossPayYTDAmount;
                            // Both figures are replaced together, so passing 0 for one of them
                            // clears a value set earlier.
                            objEmp.PayeeTotalLabourHirePAYGWAmount = (double)empLabourHirePAYGWTaxYTDAmount;

                        }
                        else
                        {
                            throw new Exception(string.Format(STPExceptionSTPFnFailedToCreate, "SingleTouchAddEventEmployeeBusinessAndPersonalServicesIncomeAmounts", empPayrollID));
                        }
                    }
                    else
                    {
                        throw new Exception(STPExceptionSTPEventIsNull);
                    }
                }
                else
                {
                    throw new Exception(STPExceptionSTPEventIsNull);
                }

            }
            catch (Exception ex)
            {
                error += GetExceptionDetails(ex);
                GlobalMessage = error;
                s = false;
            }

            return s;
        }

        /// <summary>
        /// Sets foreign employment income gross, withholding and foreign tax paid for an existing
        /// employee. A repeat call replaces all three.
        /// </summary>
        public bool SingleTouchAddPayEventEmployeeForeignEmploymentIncomeAmounts(
            string employerABN,
            string empPayrollID,
            decimal empForeignEmploymentIncomeGrossYTDAmount,
            decimal empForeignEmploymentIncomePAYGWTaxYTDAmount,
            decimal empForeignEmploymentIncomeForeignTaxPaid,
            ref string error
            )
        {
            bool s = true;

            try
            {

                if (STPEvents != null)
                {
                    STPEventViewModel objEvent = STPEvents.Find(x => x.OrgABN == employerABN);
                    if (objEvent != null)
                    {

                        STPEventEmpViewModel objEmp = objEvent.EventRecords.Find(x => x.PayeePayrollID == empPayrollID);

                        if (objEmp != null)
                        {
                            //Set all add/replace values
                            objEmp.PayeeGrossPaymentsForeignEmployment = (double)empForeignEmploymentIncomeGrossYTDAmount;
                            // Zero is stored like any other value. There is no positive-only guard
                            // here, unlike the lump-sum setter.
                            objEmp.PayeeTotalFEIPAYGWAmount = (double)empForeignEmploymentIncomePAYGWTaxYTDAmount;
                            objEmp.PayeeForeignEmploymentIncomeForeignTaxPaid = (double)empForeignEmploymentIncomeForeignTaxPaid;
                        }
                        else
                        {
                            throw new Exception(string.Format(STPExceptionSTPFnFailedToCreate, "SingleTouchAddEventEmployeeForeignEmploymentIncomeAmounts", empPayrollID));
                        }
                    }
                    else
                    {
                        throw new Exception(STPExceptionSTPEventIsNull);
                    }
                }
                else
                {
                    throw new Exception(STPExceptionSTPEventIsNull);
                }

            }
            catch (Exception ex)
            {
                error += GetExceptionDetails(ex);
                GlobalMessage = error;
                s = false;
            }

            return s;
        }

        /// <summary>
        /// Sets the employee's three JPDA foreign employment income figures. Each call replaces the
        /// values stored before.
        /// </summary>
        public bool SingleTouchAddPayEventEmployeeJointPetroleumDevelopmentAreaAmounts(
            string employerABN,
            string empPayrollID,
            decimal empJPDAForeignEmploymentIncomeGrossPayYTDAmount,
            decimal empJPDAForeignEmploymentIncomeForeignTaxYTDAmount,
            decimal empTotalFeiJpdaPAYGWTaxYTDAmount,
            ref string error
            )
        {
            bool s = true;

            try
            {

                if (STPEvents != null)
                {
                    STPEventViewModel objEvent = STPEvents.Find(x => x.OrgABN == employerABN);
                    if (objEvent != null)
                    {

                        STPEventEmpViewModel objEmp = objEvent.EventRecords.Find(x => x.PayeePayrollID == empPayrollID);

                        if (objEmp != null)
                        {
                            //Set all add/replace values
                            objEmp.PayeeGrossPaymentsJPDAForeignEmployment = (double)empJPDAForeignEmploymentIncomeGrossPayYTDAmount;
                            // The foreign-tax argument is stored in PayeeJPDAFEIForeignTaxPaid,
                            // and the total withholding goes to PayeeTotalFEIJPDAPAYGWAmount.
                            objEmp.PayeeJPDAFEIForeignTaxPaid = (double)empJPDAForeignEmploymentIncomeForeignTaxYTDAmount;
                            objEmp.PayeeTotalFEIJPDAPAYGWAmount = (double)empTotalFeiJpdaPAYGWTaxYTDAmount;
                        }
                        else
                        {
                            throw new Exception(string.Format(STPExceptionSTPFnFailedToCreate, "SingleTouchAddEventEmployeeJointPetroleumDevelopmentAreaAmounts", empPayrollID));
                        }
                    }
                    else
                    {
                        throw new Exception(STPExceptionSTPEventIsNull);
                    }
                }
                else
                {
                    throw new Exception(STPExceptionSTPEventIsNull);
                }

            }
            catch (Exception ex)
            {
                error += GetExceptionDetails(ex);
                GlobalMessage = error;
                s = false;
            }

            return s;
        }

        /// <summary>
        /// Sets lump-sum A, B, D and E totals for an existing employee, skipping any amount that is
        /// not positive.
        /// </summary>
        public bool SingleTouchAddPayEventEmployeeLumpSumAmounts(
            string employerABN,
            string empPayrollID,
            string empLumpSum_A_Type,
            decimal empLumpSum_A_YTDAmount,
            decimal empLumpSum_B_YTDAmount,
            decimal empLumpSum_D_YTDAmount,
            decimal empLumpSum_E_YTDAmount,
            ref string error
            )
        {
            bool s = true;

            try
            {

                if (STPEvents != null)
                {
                    STPEventViewModel objEvent = STPEvents.Find(x => x.OrgABN == employerABN);
                    if (objEvent != null)
                    {

                        STPEventEmpViewModel objEmp = objEvent.EventRecords.Find(x => x.PayeePayrollID == empPayrollID);

                        if (objEmp != null)
                        {
                            //Set all add/replace values
                            if (!string.IsNullOrWhiteSpace(empLumpSum_A_Type) && empLumpSum_A_YTDAmount > 0)
                            {
                                objEmp.PayeeLumpSumPaymentAType = empLumpSum_A_Type;
                                objEmp.PayeeLumpSumPaymentA = (double)empLumpSum_A_YTDAmount;
                            }
                            // A zero or negative amount leaves the earlier value untouched, so a
                            // previously set B, D or E cannot be reset to zero through this
                            // method.
                            if (empLumpSum_B_YTDAmount > 0) objEmp.PayeeLumpSumPaymentB = (double)empLumpSum_B_YTDAmount;
                            if (empLumpSum_D_YTDAmount > 0) objEmp.PayeeLumpSumPaymentD = (double)empLumpSum_D_YTDAmount;
                            if (empLumpSum_E_YTDAmount > 0) objEmp.PayeeLumpSumPaymentE = (double)empLumpSum_E_YTDAmount;
                        }
                        else
                        {
                            throw new Exception(string.Format(STPExceptionSTPFnFailedToCreate, "SingleTouchAddEventEmployeeLumpSumAmounts", empPayrollID));
                        }
                    }
                    else
                    {
                        throw new Exception(STPExceptionSTPEventIsNull);
                    }
                }
                else
                {
                    throw new Exception(STPExceptionSTPEventIsNull);
                }

            }
            catch (Exception ex)
            {
                error += GetExceptionDetails(ex);
                GlobalMessage = error;
                s = false;
            }

            return s;
        }

        /// <summary>
        /// Stores the employee's employment type, residency, loan flags and declaration details.
        /// Each call overwrites all of them.
        /// </summary>
        public bool SingleTouchAddPayEventEmployeeOnboarding(
            string employerABN,
            string empPayrollID,
            string empEmploymentTypeCode,
            string empResidencyStatus,
            bool empTaxFreeThresholdClaimed,
            bool empHigherEducationLoanProgramIndicator,
            bool empTradeSupportLoanIndicator,
            bool empStudentLoanIndicator,
            DateTime empDeclarationDate,
            bool empDeclarationAcceptanceIndicator,
            ref string error
            )
        {
            bool s = true;

            try
            {

                if (STPEvents != null)
                {
                    STPEventViewModel objEvent = STPEvents.Find(x => x.OrgABN == employerABN);
                    if (objEvent != null)
                    {

                        STPEventEmpViewModel objEmp = objEvent.EventRecords.Find(x => x.PayeePayrollID == empPayrollID);

                        if (objEmp != null)
                        {
                            //Set all add/replace values
                            objEmp.PayeeEmploymentTypeCode = empEmploymentTypeCode;
                            objEmp.PayeeResidencyStatus = empResidencyStatus;
                            objEmp.PayeeTaxFreeThresholdClaimed = empTaxFreeThresholdClaimed;
                            objEmp.PayeeHELPIndicator = empHigherEducationLoanProgramIndicator;
                            objEmp.PayeeTradeSupportLoanIndicator = empTradeSupportLoanIndicator;
                            objEmp.PayeeStudentLoanIndicator = empStudentLoanIndicator;
                            // The declaration date is non-nullable, so it always replaces the
                            // stored date. default(DateTime) is stored if the caller passes it.
                            objEmp.PayeeDeclarationDate = empDeclarationDate;
                            objEmp.PayeeDeclarationAcceptanceIndicator = empDeclarationAcceptanceIndicator;
                        }
                        else
                        {
                            throw new Exception(string.Format(STPExceptionSTPFnFailedToCreate, "SingleTouchAddEventEmployeeOnboarding", empPayrollID));
                        }
                    }
                    else
                    {
                        throw new Exception(STPExceptionSTPEventIsNull);
                    }
                }
                else
                {
                    throw new Exception(STPExceptionSTPEventIsNull);
                }

            }
            catch (Exception ex)
            {
                error += GetExceptionDetails(ex);
                GlobalMessage = error;
                s = false;
            }

            return s;
        }

        /// <summary>
        /// Adds one employment termination payment item to an existing employee. An item with the
        /// same code and payment date is rejected.
        /// </summary>
        public bool SingleTouchAddPayEventEmployeeTerminationPayment(
            string employerABN,
            string empPayrollID,
            string ETPCode,                                                // Must be P/R/O
            DateTime empETPPaymentDate,
            decimal empETPTaxFreeComponentYTDAmount,
            decimal empETPTaxableComponentYTDAmount,
            decimal empTotalEtpPAYGWTaxYTDAmount,
            ref string error
            )
        {
            bool s = true;

            try
            {

                if (STPEvents != null)
                {
                    STPEventViewModel objEvent = STPEvents.Find(x => x.OrgABN == employerABN);
                    if (objEvent != null)
                    {

                        STPEventEmpViewModel objEmp = objEvent.EventRecords.Find(x => x.PayeePayrollID == empPayrollID);

                        if (objEmp != null)
                        {
                            // The duplicate key is the pair of code and payment date. The same
                            // code with a different date is allowed, and date equality includes
                            // the time of day.
                            if (objEmp.ETPItems.Find(x => x.ETPCode == ETPCode && x.PayeeETPPaymentDate == empETPPaymentDate) != null) throw new Exception(string.Format(STPExceptionSTPFnItemAlreadyExistsInList, "EmployeeETP", ETPCode, empPayrollID));

                            //Set all add/replace values
                            objEmp.ETPItems.Add(new ETPItem
                            {
                                ETPCode = ETPCode,
                                PayeeETPPaymentDate = empETPPaymentDate,
                                PayeeTerminationPaymentTaxFreeComponent = (double)empETPTaxFreeComponentYTDAmount,
                                PayeeTerminationTaxableComponent = (double)empETPTaxableComponentYTDAmount,
                                PayeeTotalETPPAYGWAmount = (double)empTotalEtpPAYGWTaxYTDAmount
                            });
                        }
                        else
                        {
                            throw new Exception(string.Format(STPExceptionSTPFnFailedToCreate, "SingleTouchAddEventEmployeeTerminationPayment", empPayrollID));
                        }
                    }
                    else
                    {
                        throw new Exception(STPExceptionSTPEventIsNull);
                    }
                }
                else
                {
                    throw new Exception(STPExceptionSTPEventIsNull);
                }

            }
            catch (Exception ex)
            {
                error += GetExceptionDetails(ex);
                GlobalMessage = error;
                s = false;
            }

            return s;
        }

        /// <summary>
        /// Sets the employee's voluntary agreement gross and withholding totals. Each call replaces
        /// the earlier values.
        /// </summary>
        public bool SingleTouchAddPayEventEmployeeVoluntaryAgreementAmounts(
            string employerABN,
            string empPayrollID,
            decimal empVoluntaryAgreementGrossPayYTDAmount,
            decimal empVoluntaryAgreementPAYGWTaxYTDAmount,
            ref string error
            )
        {
            bool s = true;

            try
            {

                if (STPEvents != null)
                {
                    STPEventViewModel objEvent = STPEvents.Find(x => x.OrgABN == employerABN);
                    if (objEvent != null)
                    {

                        STPEventEmpViewModel objEmp = objEvent.EventRecords.Find(x => x.PayeePayrollID == empPayrollID);

                        if (objEmp != null)
                        {
                            //Set all add/replace values
                            objEmp.PayeeVoluntaryAgreementGrossPayment = (double)empVoluntaryAgreementGrossPayYTDAmount;
                            // Both values are assigned unconditionally, including zero.
                            objEmp.PayeeVoluntaryAgreementPAYGWAmount = (double)empVoluntaryAgreementPAYGWTaxYTDAmount;
                        }
                        else
                        {
                            throw new Exception(string.Format(STPExceptionSTPFnFailedToCreate, "SingleTouchAddEventEmployeeVoluntaryAgreementAmounts", empPayrollID));
                        }
                    }
                    else
                    {
                        throw new Exception(STPExceptionSTPEventIsNull);
                    }
                }
                else
                {
                    throw new Exception(STPExceptionSTPEventIsNull);
                }

            }
            catch (Exception ex)
            {
                error += GetExceptionDetails(ex);
                GlobalMessage = error;
                s = false;
            }

            return s;
        }

        /// <summary>
        /// Sets the employee's working holiday maker gross and withholding totals. Each call
        /// replaces the earlier values.
        /// </summary>
        public bool SingleTouchAddPayEventEmployeeWorkingHolidayMakerAmounts(
            string employerABN,
            string empPayrollID,
            decimal empWorkingHolidayMakerGrossPayYTDAmount,
            decimal empWorkingHolidayMakerPAYGWTaxYTDAmount,
            ref string error
            )
        {
            bool s = true;

            try
            {

                if (STPEvents != null)
                {
                    STPEventViewModel objEvent = STPEvents.Find(x => x.OrgABN == employerABN);
                    if (objEvent != null)
                    {

                        STPEventEmpViewModel objEmp = objEvent.EventRecords.Find(x => x.PayeePayrollID == empPayrollID);

                        if (objEmp != null)
                        {
                            //Set all add/replace values
                            objEmp.PayeeWorkingHolidayMakerGrossPayment = (double)empWorkingHolidayMakerGrossPayYTDAmount;
                            // As in the other amount setters, the earlier figures are overwritten,
                            // not accumulated.
                            objEmp.PayeeWorkingHolidayMakerPAYGWAmount = (double)empWorkingHolidayMakerPAYGWTaxYTDAmount;

                        }
                        else
                        {
                            // The label is only text inside the error message. The message is
                            // raised when the payroll ID is not found in the ABN's event.
                            throw new Exception(string.Format(STPExceptionSTPFnFailedToCreate, "SingleTouchAddSingleTouchAddEventEmployeeWorkingHolidayMakerAmounts", empPayrollID));
                        }
                    }
                    else
                    {
                        throw new Exception(STPExceptionSTPEventIsNull);
                    }
                }
                else
                {
                    throw new Exception(STPExceptionSTPEventIsNull);
                }

            }
            catch (Exception ex)
            {
                error += GetExceptionDetails(ex);
                GlobalMessage = error;
                s = false;
            }

            return s;
        }


        #endregion






        /// <summary>
        /// Public send entry point. It refuses to send unless the declaration was accepted and a
        /// name was recorded in SingleTouchInit. Otherwise it delegates to SendSTPMessage and
        /// returns its success flag and status text.
        /// </summary>
        public async Task<Tuple<bool, string>> SingleTouchSendMessage()
        {
            try
            {
                // Both values come from SingleTouchInit. The per-event declaration arguments of
                // SingleTouchAddPayEvent are not consulted here.
                if (!DeclarationAccepted || string.IsNullOrWhiteSpace(DeclarationAcceptedBy))
                {
                    throw new Exception("The declaration of authorisation and correctness was not accepted or not signed. Please accept or sign this before sending.");
                }

                // SendSTPMessage catches its own errors and returns a tuple, so this catch mainly
                // sees the declaration failure above.
                return await SendSTPMessage();
            }
            catch (Exception ex)
            {
                // GetExceptionDetails is called twice. Both calls report this method's name and
                // their own call-site lines.
                GlobalMessage = GetExceptionDetails(ex);

                return new Tuple<bool, string>(false, GetExceptionDetails(ex));
            }
        }

       

        /// <summary>
        /// Wraps SingleTouchSendMessage for callers that want only a bool. The status text is left
        /// in GlobalMessage, to be fetched with SendString.
        /// </summary>
        public async Task<bool>MySingleTouchSendMessage()
        {
            var result= await SingleTouchSendMessage();
            GlobalMessage = result.Item2;

            if (result.Item1) // Success
            {
                return true;
            }
            else // Failure
            {
                return false;
            }
        }

        /// <summary>
        /// Gets a bearer token, trying the cache first and falling back to interactive sign-in. It
        /// then builds an HttpClient that matches the proxy and network-auth settings, posts
        /// STPEvents as JSON and turns the response into a status tuple.
        /// </summary>
        private async Task<Tuple<bool, string>> SendSTPMessage()
        {
            AuthenticationResult result = null;
            try
            {
                // Silent acquisition uses the cached user whose identifier matches the policy. The
                // final false means the cached token may be reused.
                result = await _clientApp.AcquireTokenSilentAsync(ApiScopes, GetUserByPolicy(_clientApp.Users, PolicySignUpSignIn), Authority, false);
            }
            catch (MsalUiRequiredException)
            {
                try
                {
                    // Only a UI-required failure leads to the interactive prompt. Any other silent
                    // failure returns straight away through the catch below.
                    result = await _clientApp.AcquireTokenAsync(ApiScopes, GetUserByPolicy(_clientApp.Users, PolicySignUpSignIn));
                }
                catch (MsalException msalEx)
                {
                    return new Tuple<bool, string>(false, "Error Acquiring Token: " + Environment.NewLine + GetExceptionDetails(msalEx));
                }

            }
            catch (Exception ex)
            {
                return new Tuple<bool, string>(false, "Error Acquiring Token Silently: " + Environment.NewLine + GetExceptionDetails(ex));
            }


            // Call the api
            try
            {
                // A null result means no token was obtained. In that case nothing is posted and
                // STPEvents keeps its contents.
                if (result != null)
                {
                    HttpClient client = null;

                    if (UseProxy)
                    {
                        // Example: ProxyAddress "px" and ProxyPort "8080" give "px:8080". No
                        // scheme is added here.
                        string proxyServerString = string.Format("{0}:{1}", ProxyAddress, ProxyPort);
                        ICredentials credentials = null;
                        // Without a proxy user ID, credentials stay null and the proxy uses the
                        // process's default credentials instead.
                        if (!string.IsNullOrEmpty(ProxyAuthUserID))
                        {
                            credentials = new NetworkCredential(ProxyAuthUserID, ProxyAuthPassword);
                        }

                        WebProxy webProxy = new WebProxy(proxyServerString)
                        {
                            BypassProxyOnLocal = false,
                            UseDefaultCredentials = String.IsNullOrEmpty(ProxyAuthUserID),
                            Credentials = credentials
                        };

                        // PreAuthenticate sends credentials with the first request.
                        // UseDefaultCredentials follows the same empty-user rule as the proxy.
                        HttpClientHandler handler = new HttpClientHandler()
                        {
                            Proxy = webProxy,
                            PreAuthenticate = true,
                            UseDefaultCredentials = String.IsNullOrEmpty(ProxyAuthUserID)
                        };
                        // UseNetworkAuth is true exactly when ProxyAuthUserID is non-empty, so
                        // this replaces the default credentials with the proxy user's credentials
                        // for the server as well.
                        if (UseNetworkAuth)
                        {
                            handler.Credentials = new NetworkCredential(NwAuthUserID, NwAuthPassword);
                        }

                        client = new HttpClient(handler);
                    }
                    else if (UseNetworkAuth)
                    {
                        // No proxy, but a proxy user ID was given. That user's credentials are
                        // still offered to the server.
                        client = new HttpClient(new HttpClientHandler() { Credentials = new NetworkCredential(NwAuthUserID, NwAuthPassword) });
                    }
                    else
                    {
                        client = new HttpClient();
                    }

                    // This setting is process-wide. It affects every later connection made through
                    // ServicePointManager in the same process, not only this client.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                    // The token from the silent or interactive call above authorises the request.
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", result.AccessToken);

                    // The request body is the whole STPEvents list serialised as JSON, so every
                    // queued employer event goes in one request. .Result waits synchronously for
                    // the response.
                    HttpResponseMessage response = client.PostAsJsonAsync(ApiEndPoint, STPEvents).Result;

                    // The queue is cleared as soon as any response arrives, including an error
                    // status. After a rejected send the events must be added again before
                    // retrying.
                    if (STPEvents != null) STPEvents.Clear();

                    string responseContent = response.Content.ReadAsStringAsync().Result;

                    if (!response.IsSuccessStatusCode)
                    {
                        // The server's "<br/>" separators become CRLF, so the text displays one
                        // message per line.
                        responseContent = responseContent.Replace("<br/>", "\r\n");
                        string m = "Status: Send failed:\r\nLog Messages:\r\n " + responseContent;
                        return new Tuple<bool, string>(false, m);
                    }
                    else
                    {
                        responseContent = responseContent.Replace("<br/>", "\r\n");
                        string M = "Status: Success\r\nLog Messages:\r\n" + responseContent;
                        return new Tuple<bool, string>(true, M);
                    }
                }
                else
                {
                    return new Tuple<bool, string>(false, "Authentication failed...");
                }

            }
            catch (Exception ex)
            {
                // On an exception during the post, the queued events are left untouched, so the
                // caller can retry.
                return new Tuple<bool, string>(false, "Error Acquiring Token Silently2: " + Environment.NewLine + GetExceptionDetails(ex));
            }
        }

        


        /// <summary>
        /// Runs MySignIn, copies its message into GlobalMessage and returns only the success flag.
        /// </summary>
        public async Task<bool> MySignIn2()
        {
            var result = await MySignIn();
            GlobalMessage = result.Item2;
            if (result.Item1) // Success
            {
                return true;
            }
            else // Failure
            {
                return false;
            }
        }

        public String SendString()
        {
            // Callers poll this after the bool-returning wrappers to read the status or error
            // text.
            return GlobalMessage;   // Send this to client to update global message object, other functions cant update this.
        }

        public String SendToken()
        {
            // Returns whatever IsSignedIn last stored. This is empty until a silent token call has
            // succeeded.
            return GlobalMessageT;   // Send this to client to update global message object
        }

        public void Resettring() //this gets sent to Client to reset Global message object.
        {

            // Clears only GlobalMessage. GlobalMessageT keeps its token summary.
            GlobalMessage = "";

        }

        public bool SendSigninBool()
        {
            return true;  // just returns True so caller knows we have done what they asked
        }

        /// <summary>
        /// Forces an interactive sign-in with the policy-matched user as a hint. GlobalMessage is
        /// set to either the error details or a success text.
        /// </summary>
        public async Task<bool> SignIn()
        {
            AuthenticationResult result = null;
            UIBehavior behavior = UIBehavior.ForceLogin;

            try
            {
                result = await _clientApp.AcquireTokenAsync(ApiScopes, GetUserByPolicy(_clientApp.Users, PolicySignUpSignIn), behavior, string.Empty, null, Authority);
            }
            catch (Exception ex)
            {
                GlobalMessage = GetExceptionDetails(ex);
                return false;
            }
            GlobalMessage = "Successfully signed in";
            // IsSignedIn is started without being awaited, so SignIn returns before it finishes.
            // When that silent call succeeds, it fills GlobalMessageT.
            IsSignedIn();
            return true;
        }

        /// <summary>
        /// Removes every cached user and then forces a fresh interactive sign-in, so the next
        /// silent token call uses the new account.
        /// </summary>
        public async Task<Tuple<bool, string>> MySignIn()
        {
            if (_clientApp.Users.Any())
            {

                // An MsalException during removal is ignored, and the sign-in below still runs.
                try
                {
                    foreach (var user in _clientApp.Users)
                    {
                        _clientApp.Remove(user);
                    }
                }
                catch (MsalException)
                {
                }
            }

            try
            {
                UIBehavior behavior = UIBehavior.ForceLogin;
                // The user hint is looked up again after the removal loop, from whatever users the
                // client still reports.
                await _clientApp.AcquireTokenAsync(ApiScopes, GetUserByPolicy(_clientApp.Users, PolicySignUpSignIn), behavior, string.Empty, null, Authority);
            }
            catch (Exception exx)
            {
                // The token itself is not kept here. Later calls obtain it again silently from the
                // client's cache.
                return new Tuple<bool, string>(false, GetExceptionDetails(exx));
            }

            return new Tuple<bool, string>(true, "Successfully signed in");
        }



        /// <summary>
        /// Tests for a usable cached sign-in by asking for a token silently. No prompt is shown.
        /// </summary>
        public async Task<Tuple<bool, string>> IsSignedIn()
        {
            AuthenticationResult authResult = null;
            try
            {
                authResult = await _clientApp.AcquireTokenSilentAsync(ApiScopes, GetUserByPolicy(_clientApp.Users, PolicySignUpSignIn), Authority, false);
            }
            catch (MsalUiRequiredException ex)
            {
                // A UI-required failure is reported as "No User Logged In" and includes the
                // exception text.
                return new Tuple<bool, string>(false, string.Format("No User Logged In:{0}{1}", Environment.NewLine, ex));
            }
            catch (Exception ex)
            {
                return new Tuple<bool, string>(false, string.Format("Error Acquiring Token Silently:{0}{1}", Environment.NewLine, ex));
            }

            if (authResult != null)
            {
                // DisplayBasicTokenInfo is called twice. Both calls read the same result, so
                // GlobalMessageT and the returned text match.
                GlobalMessageT = DisplayBasicTokenInfo(authResult);
                return new Tuple<bool, string>(true, DisplayBasicTokenInfo(authResult));
            }

            return new Tuple<bool, string>(false, "No User Logged In:");
        }

        /// <summary>
        /// Bool wrapper over IsSignedIn. The detail text goes to GlobalMessage.
        /// </summary>
        public async Task<bool> MyIsSignedIn()
        {
            var result = await IsSignedIn();
            GlobalMessage = result.Item2;
            if (result.Item1) // Success
            {
                return true;
            }
            else // Failure
            {
                return false;
            }
        }

        /// <summary>
        /// This removes every cached user. GlobalMessage and result carry the success or error
        /// text. With no users cached, GlobalMessage is "Successfully signed out." and result is
        /// left unchanged.
        /// </summary>
        public void SignOut(ref string result)
        {
            if (_clientApp.Users.Any())
            {
                try
                {
                    foreach (var user in _clientApp.Users)
                    {
                        // If an MsalException stops the loop partway through, users removed before
                        // the failure stay removed.
                        _clientApp.Remove(user);
                    }
                    GlobalMessage = "Successfully signed out.";
                    result = "Successfully signed out.";
                }
                catch (MsalException ex)
                {
                    GlobalMessage = "Error signing-out user: " + ex.Message;
                    result = "Error signing-out user: " + ex.Message;
                }
            }
            else
            {
                GlobalMessage = "Successfully signed out.";
            }
        }

        /// <summary>
        /// A standalone send that does not depend on SingleTouchInit for its endpoint or client. It
        /// always prompts for an account, posts STPEvents and lets any exception fault the returned
        /// task.
        /// </summary>
        public async Task Send()
        {

            // These locals hide the fields of the same names, so the endpoint, scopes and client
            // ID set by SingleTouchInit are ignored here. The proxy and network-auth fields are
            // still read.
            string ApiEndPoint = "https://sandbox-api.singletouch.com.au/api/STPEvent";
            string[] ApiScopes = { "YOUR_CLIENT_ID openid" };

            string ClientId = "YOUR_CLIENT_ID";
            string tenant = "singletouchsandbox.onmicrosoft.com";
            string tenant1 = "singletouchsandbox";
            string policySignUpSignIn = "B2C_1_singletouch";
            string authority = BaseAuthority
                            .Replace("{tenant}", tenant)
                            .Replace("{policy}", policySignUpSignIn)
                            .Replace("{tenant1}", tenant1);

            // Identifies the calling client application to the authorization server.
            PublicClientApplication _clientApp = new PublicClientApplication(ClientId, authority);

            // Pops-up the login screen
            UIBehavior behavior = UIBehavior.SelectAccount;

            // Gets results - triggers Microsoft Auth procedure
            AuthenticationResult result = await _clientApp.AcquireTokenAsync(ApiScopes, GetUserByPolicy(_clientApp.Users, policySignUpSignIn), behavior, string.Empty, null, authority);

            // The HttpClient is built the same way as in SendSTPMessage: with a proxy, with
            // network credentials only, or plain.
            if (result != null)
            {
                HttpClient client = null;

                if (UseProxy)
                {
                    var proxyServerString = String.Format("{0}:{1}", ProxyAddress, ProxyPort);
                    ICredentials credentials = null;
                    if (!String.IsNullOrEmpty(ProxyAuthUserID))
                    {
                        credentials = new NetworkCredential(ProxyAuthUserID, ProxyAuthPassword);
                    }

                    WebProxy proxy = new WebProxy(proxyServerString)
                    {
                        BypassProxyOnLocal = false,
                        UseDefaultCredentials = String.IsNullOrEmpty(ProxyAuthUserID),
                        Credentials = credentials
                    };

                    HttpClientHandler handler = new HttpClientHandler()
                    {
                        Proxy = proxy,
                        PreAuthenticate = true,
                        UseDefaultCredentials = String.IsNullOrEmpty(ProxyAuthUserID)
                    };
                    if (UseNetworkAuth)
                    {
                        handler.Credentials = new NetworkCredential(NwAuthUserID, NwAuthPassword);
                    }

                    client = new HttpClient(handler);
                }
                else if (UseNetworkAuth)
                {
                    client = new HttpClient(new HttpClientHandler() { Credentials = new NetworkCredential(NwAuthUserID, NwAuthPassword) });
                }
                else
                {
                    client = new HttpClient();
                }

                // As in SendSTPMessage, this changes the TLS setting for the whole process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", result.AccessToken);
                // Unlike SendSTPMessage, this does not clear STPEvents after the post. Repeated
                // calls resend the same events.
                HttpResponseMessage response = client.PostAsJsonAsync(ApiEndPoint, STPEvents).Result;


                string responseContent = response.Content.ReadAsStringAsync().Result;

                if (!response.IsSuccessStatusCode)
                {
                    string m = string.Format("Send failed: Status: {0} Reason: {1} {2}", response.StatusCode, response.ReasonPhrase, GetFriendlyResponse(responseContent));
                }
                else
                {
                    string m = "Success " + GetFriendlyResponse(responseContent);
                }
            }
        }

        /// <summary>
        /// Returns the first cached user whose decoded identifier ends with the lower-cased policy
        /// name, or null when none match or the list is empty. The token calls receive that user,
        /// or null, as their user argument.
        /// </summary>
        private IUser GetUserByPolicy(IEnumerable<IUser> users, string policy)
        {
            foreach (var user in users)
            {
                // Only the part before the first '.' is decoded. An identifier without a dot is
                // decoded whole.
                string userIdentifier = Base64UrlDecode(user.Identifier.Split('.')[0]);
                // The comparison lower-cases only the policy and is case-sensitive, so an
                // identifier must end in the lower-case form. Policy "B2C_1_P" matches an
                // identifier ending "b2c_1_p".
                if (userIdentifier.EndsWith(policy.ToLower())) return user;
            }

            return null;
        }

        /// <summary>
        /// Converts base64url to standard base64, pads it to a multiple of four and decodes the
        /// bytes as UTF-8.
        /// </summary>
        private string Base64UrlDecode(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            // The padding length is (4 - len % 4) % 4. A length of 10 gets two '=' to reach 12,
            // and a length of 8 gets none, because (4 - 0) % 4 is 0.
            s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
            // Throws FormatException on input that is still not valid base64 after mapping.
            // GetUserByPolicy does not catch it, so the exception reaches the caller's catch.
            var byteArray = Convert.FromBase64String(s);
            return Encoding.UTF8.GetString(byteArray);
        }

        /// <summary>
        /// Builds a three-line summary of the user name, expiry and access token. A null result
        /// gives an empty string.
        /// </summary>
        private string DisplayBasicTokenInfo(AuthenticationResult authResult)
        {
            string result = "";

            if (authResult != null)
            {
                result += "Name: " + authResult.User.Name + Environment.NewLine;
                // ExpiresOn is converted to the machine's local time before formatting.
                result += string.Format("Token Expires: {0}", authResult.ExpiresOn.ToLocalTime()) + Environment.NewLine;
                result += "Access Token: " + authResult.AccessToken + Environment.NewLine;
            }

            return result;
        }

        /// <summary>
        /// Reformats a JSON response body into status, log and info lines. If parsing fails, it
        /// returns the raw body followed by the exception text.
        /// </summary>
        private string GetFriendlyResponse(string responseContent)
        {
            try
            {
                stpResponse objResponse = JsonConvert.DeserializeObject<stpResponse>(responseContent);

                if (objResponse != null)
                {
                    // The "<br/>" separators are replaced with "\n" in both message fields, so
                    // each message appears on its own line.
                    return $"Status: {objResponse.StatusCode}\nLog Messages: {objResponse.LogMessages.Replace("<br/>","\n")}\nInfo Messages: {objResponse.InfoMessages.Replace("<br/>","\n")}";
                }

                // An empty response body deserialises to null and ends here with an empty string.
                return "";
            }
            catch (Exception ex)
            {
                // Also stores the same text in GlobalMessage. "[none]" marks the absence of an
                // inner exception.
                GlobalMessage = string.Format("{0} {1} {2}", responseContent, ex.Message, ex.InnerException != null ? ex.InnerException.Message : "[none]");
                return string.Format("{0} {1} {2}", responseContent, ex.Message, ex.InnerException != null ? ex.InnerException.Message : "[none]");
            }

        }

        /// <summary>
        /// Flattens an exception into one line: the caller's method name, line and file, followed
        /// by the exception's message, type, source, stack trace, target method and class, and up
        /// to three inner-exception messages. The caller-info parameters are filled in at each call
        /// site, so they name the method that called GetExceptionDetails, not the one that threw.
        /// </summary>
        public static string GetExceptionDetails(
            Exception ex,
            [CallerMemberName] string callingMethod = "",
            [CallerFilePath] string callingFilePath = "",
            [CallerLineNumber] int callingFileLineNumber = 0)
        {
            string Mes;
            string Typ;
            string Src;
            string Stk;
            string Met;
            string RType;
            string InnerMessage;

            // Store it for debugging
            Mes = ex.Message;
            Typ = ex.GetType().FullName;
            Src = ex.Source;
            Stk = ex.StackTrace;
            // TargetSite supplies the method that threw, and its ReflectedType supplies the class
            // reported alongside it.
            Met = ex.TargetSite.Name;
            RType = ex.TargetSite.ReflectedType.Name;

            InnerMessage = "";
            // Walks at most three levels of inner exceptions and joins their messages with "; ".
            // Levels deeper than three are left out.
            if (ex.InnerException != null)
            {
                InnerMessage = ex.InnerException.Message;

                if (ex.InnerException.InnerException != null)
                {
                    InnerMessage += "; " + ex.InnerException.InnerException.Message;
                    if (ex.InnerException.InnerException.InnerException != null)
                    {
                        InnerMessage += "; " + ex.InnerException.InnerException.InnerException.Message;
                    }
                }
            }

            // Example: a FormatException caught in SingleTouchInit gives "Exception (Method
            // SingleTouchInit Line n File path): (message) System.FormatException ..." followed by
            // the remaining parts, separated by spaces.
            return string.Format("Exception (Method {0} Line {1} File {2}): ({3}) {4} {5} {6} {7} {8} {9}", callingMethod, callingFileLineNumber, callingFilePath, Mes, Typ, Src, Stk, Met, RType, InnerMessage);
        }



        public void Dispose()
        {
        }
    }
}
