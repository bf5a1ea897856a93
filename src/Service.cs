/*
 * UserData gathers the credentials, the EWS URL and a schema version derived from the server's
 * version text. ConnectToServiceWithImpersonation builds from it an ExchangeService that acts as
 * one SMTP address with tracing on. TraceListener passes EWS's trace into SeldaraTrace, so each
 * request of such a service is logged.
 */
using System;
using Microsoft.Exchange.WebServices.Data;

namespace BribeVio
{
    /// <summary>
    /// What the EWS connection needs: the user, the EWS URL and the server's Exchange version.
    /// </summary>
    class UserData
    {
        public string sUserName;
        public string sPassword;
        public string sEWSURL;
        public ExchangeVersion iExchangeVersion;

        /// <summary>
        /// sVersion is the server's AdminDisplayVersion, such as "Version 14.2 (Build 247.5)":
        /// 14.0, 14.1 and 14.2 or later are the Exchange 2010 levels, 15 and above Exchange 2013.
        /// </summary>
        public static UserData GetUserData(string sUserName, string sPassword, string sEWSURL, string sVersion)
        {
            UserData iUserData = new UserData();
            iUserData.sUserName = sUserName;
            iUserData.sPassword = sPassword;
            iUserData.sEWSURL = sEWSURL;
            double nVersion = 0;
            // Splitting "Version 14.2 (Build 247.5)" on single spaces gives "Version", "14.2",
            // "(Build" and "247.5)", so the number sits second.
            string[] sArr = sVersion.Trim().Split(new char[] { ' ' });
            if (sArr.Length > 1)
            {
                // An unparsable second token, or none at all, leaves nVersion at 0, which falls
                // through to Exchange2007_SP1. Two spaces in a row do the same, since they leave
                // an empty second token.
                double.TryParse(sArr[1].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out nVersion);
            }
            if (nVersion >= 15)
                iUserData.iExchangeVersion = ExchangeVersion.Exchange2013;
            else if (nVersion >= 14.2)
                iUserData.iExchangeVersion = ExchangeVersion.Exchange2010_SP2;
            else if (nVersion >= 14.1)
                iUserData.iExchangeVersion = ExchangeVersion.Exchange2010_SP1;
            else if (nVersion >= 14)
                iUserData.iExchangeVersion = ExchangeVersion.Exchange2010;
            else
                iUserData.iExchangeVersion = ExchangeVersion.Exchange2007_SP1;
            return iUserData;
        }
    }

    class Service
    {
        public static ExchangeService ConnectToServiceWithImpersonation(UserData iUserData, string sImpersonatedSMTPAddress, ITraceListener iTraceListener)
        {
            ExchangeService service = new ExchangeService(iUserData.iExchangeVersion);
            service.Credentials = new WebCredentials(iUserData.sUserName, iUserData.sPassword);
            service.Url = new Uri(iUserData.sEWSURL);
            // Every call gives a fresh service tied to one mailbox; acting in another mailbox
            // needs another call.
            service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, sImpersonatedSMTPAddress);
            service.TraceListener = iTraceListener;
            service.TraceEnabled = true;
            return service;
        }
    }

    /// <summary>
    /// EWS's trace listener, writing the requests into the tool's trace.
    /// </summary>
    class TraceListener : ITraceListener
    {
        public void Trace(string traceType, string traceMessage)
        {
            // The type and message are joined with ": " into one trace entry.
            SeldaraTrace.Trace(traceType, ": ", traceMessage);
        }
    }
}
