/*
 * Runs the tool as a console loop. Main connects through CmdLet with the command-line credentials,
 * then reads lines until input ends. Split cuts each line into tokens, and Run finds the CmdLet
 * method whose name matches the first token, ignoring case, and whose parameter count matches the
 * rest. Convert types each argument, and Format prints the result, one line per array element. An
 * EmailEntity[] result is kept for later commands, and bCommandRunning with
 * Controller.bCancelSearch ties Ctrl+C to the running command.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace BribeVio
{
    /// <summary>
    /// The start: connects to the Exchange server, then runs typed commands, one a line: a public
    /// CmdLet method's name and its arguments in order, and prints what it returns.
    /// </summary>
    class Program
    {
        static CmdLet cmdLet = new CmdLet();
        /// <summary>
        /// Null until a command returns an EmailEntity[]; until then Convert passes null for any
        /// EmailEntity[] parameter, whatever was typed for it.
        /// </summary>
        static EmailEntity[] arrLastEmails = null;
        /// <summary>
        /// Read by the Ctrl+C handler, which runs on another thread, to choose between cancelling
        /// the command and ending the program.
        /// </summary>
        static bool bCommandRunning = false;

        static int Main(string[] args)
        {
            // Three arguments connect without mail server credentials, and six add them. Any other
            // count exits with code 2, a failed connect exits with 1, and the end of input exits
            // with 0.
            if (args.Length != 3 && args.Length != 6)
            {
                Console.Error.WriteLine("usage: BribeVio <exchange server> <user> <password> [<mail server domain> <mail server user> <mail server password>]");
                return 2;
            }
            if (args.Length == 6)
            {
                Controller.domainName = args[3];
                Controller.mailServerunm = args[4];
                Controller.mailServerpassword = args[5];
            }
            // Ctrl+C cancels the running search instead of ending the program; at the prompt it
            // ends the program.
            Console.CancelKeyPress += delegate (object sender, ConsoleCancelEventArgs e)
            {
                if (!bCommandRunning)
                    return;
                e.Cancel = true;
                Controller.bCancelSearch = true;
            };
            try
            {
                cmdLet.Initialize(args[0], args[1], args[2]);
                // The first domain name becomes CmdLet's domain; an exception here ends the
                // program with code 1, as one from the connect does.
                CmdLet.sDomainName = cmdLet.GetExchangeDomainNames()[0];
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("error: " + e.Message);
                return 1;
            }
            string sLine;
            while ((sLine = Console.ReadLine()) != null)
            {
                List<string> arrTokens = Split(sLine);
                if (arrTokens.Count == 0)
                    continue;
                try
                {
                    // Set before Run, so a Ctrl+C while arguments are still converting also sets
                    // the cancel flag rather than ending the program.
                    bCommandRunning = true;
                    Run(arrTokens);
                }
                catch (Exception e)
                {
                    // MethodInfo.Invoke wraps what the command throws in a
                    // TargetInvocationException, so the inner exception is printed to show the
                    // command's own message; conversion errors arrive unwrapped.
                    if (e is TargetInvocationException && e.InnerException != null)
                        e = e.InnerException;
                    Console.WriteLine("error: " + e.Message);
                }
                finally
                {
                    // A cancel that the command did not honour is dropped.
                    bCommandRunning = false;
                    Controller.bCancelSearch = false;
                }
            }
            cmdLet.Close();
            return 0;
        }

        static void Run(List<string> arrTokens)
        {
            // Only methods declared on CmdLet itself are candidates, and the first one that fits
            // name and count is the one invoked.
            foreach (MethodInfo method in typeof(CmdLet).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                ParameterInfo[] arrParameters = method.GetParameters();
                if (!method.Name.Equals(arrTokens[0], StringComparison.OrdinalIgnoreCase) || arrParameters.Length != arrTokens.Count - 1)
                    continue;
                object[] arrArguments = new object[arrParameters.Length];
                for (int i = 0; i < arrParameters.Length; i++)
                {
                    arrArguments[i] = Convert(arrTokens[i + 1], arrParameters[i].ParameterType);
                }
                object result = method.Invoke(cmdLet, arrArguments);
                // Checked before the null test, so a null result leaves the kept emails as they
                // were, while an empty array replaces them.
                if (result is EmailEntity[])
                    arrLastEmails = (EmailEntity[])result;
                if (result == null)
                    return;
                // Each element prints on its own line, so an empty array prints nothing; a string
                // is not an Array and prints whole.
                if (result is Array)
                {
                    foreach (object element in (Array)result)
                    {
                        Console.WriteLine(Format(element));
                    }
                }
                else
                {
                    Console.WriteLine(Format(result));
                }
                return;
            }
            throw new Exception("no command " + arrTokens[0] + " with " + (arrTokens.Count - 1) + " arguments");
        }

        /// <summary>
        /// Splits a line on spaces; a string in double quotes keeps its spaces.
        /// </summary>
        static List<string> Split(string sLine)
        {
            // Example: Cmd "a b" 10 gives Cmd, a b and 10. Quotes toggle quoting and are dropped,
            // so "" gives an empty token. Runs of spaces give no empty token, only spaces separate
            // tokens, and an unclosed quote runs to the end of the line.
            List<string> arrTokens = new List<string>();
            StringBuilder sToken = null;
            bool bQuoted = false;
            foreach (char c in sLine)
            {
                if (c == '"')
                {
                    bQuoted = !bQuoted;
                    if (sToken == null)
                        sToken = new StringBuilder();
                }
                else if (c == ' ' && !bQuoted)
                {
                    if (sToken != null)
                        arrTokens.Add(sToken.ToString());
                    sToken = null;
                }
                else
                {
                    if (sToken == null)
                        sToken = new StringBuilder();
                    sToken.Append(c);
                }
            }
            if (sToken != null)
                arrTokens.Add(sToken.ToString());
            return arrTokens;
        }

        /// <summary>
        /// A string[] is comma-separated; an entity is name=value pairs of its fields, separated by
        /// ';'; an EmailEntity[] is the emails of the last GetEmails command; a MailBoxEntity[] is
        /// comma-separated SMTP addresses.
        /// </summary>
        static object Convert(string sValue, Type type)
        {
            if (type.IsByRef)
                type = type.GetElementType();
            if (type == typeof(string))
                return sValue;
            if (type == typeof(string[]))
                return sValue.Split(',');
            if (type == typeof(DateTime))
                return DateTime.Parse(sValue, CultureInfo.InvariantCulture);
            if (type == typeof(EmailEntity[]))
                return arrLastEmails;
            if (type == typeof(MailBoxEntity[]))
            {
                string[] arrAddresses = sValue.Split(',');
                MailBoxEntity[] arrMailBoxes = new MailBoxEntity[arrAddresses.Length];
                for (int i = 0; i < arrAddresses.Length; i++)
                {
                    arrMailBoxes[i] = new MailBoxEntity();
                    arrMailBoxes[i].SMTPAddress = arrAddresses[i];
                }
                return arrMailBoxes;
            }
            if (type == typeof(MailBoxCollection))
            {
                MailBoxCollection iMailBoxCollection = new MailBoxCollection();
                iMailBoxCollection.arrMailBoxes = sValue.Split(',');
                return iMailBoxCollection;
            }
            // Example: "subject=Invoice;Senders=a@x,b@x" for a SearchRecoveryDBEntity sets subject
            // to "Invoice" and Senders to { "a@x", "b@x" }, each value converted by its field's
            // type. Only the first '=' splits a pair, so a value may hold '='. Every pair needs an
            // '=' and a public field name, otherwise it throws.
            if (typeof(IEntity).IsAssignableFrom(type))
            {
                object entity = Activator.CreateInstance(type);
                foreach (string sPair in sValue.Split(';'))
                {
                    int nEquals = sPair.IndexOf('=');
                    FieldInfo field = type.GetField(sPair.Substring(0, nEquals).Trim());
                    field.SetValue(entity, Convert(sPair.Substring(nEquals + 1), field.FieldType));
                }
                return entity;
            }
            // Anything else, such as int or bool, goes through Convert.ChangeType with the
            // invariant culture, so "42" and "true" convert.
            return System.Convert.ChangeType(sValue, type, CultureInfo.InvariantCulture);
        }

        static string Format(object value)
        {
            if (value == null)
                return "";
            // Line breaks are flattened so that one result keeps to one output line: "a\r\nb"
            // becomes "a b".
            if (value is string)
                return ((string)value).Replace("\r", "").Replace("\n", " ");
            if (value is DateTime)
                return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss");
            if (value is IEntity)
            {
                List<string> arrFields = new List<string>();
                // Null fields are left out; an entity field prints in braces, and an array field
                // goes through the IEnumerable branch below.
                foreach (FieldInfo field in value.GetType().GetFields())
                {
                    object fieldValue = field.GetValue(value);
                    if (fieldValue is IEntity)
                        arrFields.Add(field.Name + "={" + Format(fieldValue) + "}");
                    else if (fieldValue != null)
                        arrFields.Add(field.Name + "=" + Format(fieldValue));
                }
                return string.Join("; ", arrFields);
            }
            if (value is IEnumerable)
            {
                List<string> arrElements = new List<string>();
                foreach (object element in (IEnumerable)value)
                {
                    if (element is EmailAddress)
                        arrElements.Add(((EmailAddress)element).Address);
                    else if (element is IEntity)
                        arrElements.Add("{" + Format(element) + "}");
                    else
                        arrElements.Add(Format(element));
                }
                return string.Join(",", arrElements);
            }
            return value.ToString();
        }
    }
}
