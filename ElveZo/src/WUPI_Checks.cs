/*
 * Loads the WupiBH assembly by name, finds its WupiBH.BHWupiApi type and looks up a fixed list of
 * methods on it by reflection. It creates one instance and calls each method that was found once,
 * copying the results into the public properties. The license bit flags are also turned into
 * readable lines in Description. Any exception is logged and stops the calls that remain, so
 * properties keep their defaults or whatever was already set. Afterwards, LastError reuses the
 * same instance and cached methods.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using static ElveZo.Utils;

namespace ElveZo
{
    internal class WUPI_Checks : IDisposable
    {
        private readonly Assembly wupiAssembly;
        private readonly Type type;
        private object obj;

        /// <summary>
        /// Each name here is looked up and then dispatched through the switch in the constructor.
        /// LastError has no case, so it is only called through LastError().
        /// </summary>
        private readonly string[] methods = { "CheckLicense", "LastError", "SubscriptionCheck", "FirmCode", "ProductCode", "Serial", "Box", "CpSystem" };

        /// <summary>
        /// Holds an entry for every name, possibly null, only once the type has been found;
        /// otherwise it stays empty. That is why LastError tests type before indexing, since
        /// indexing an empty dictionary throws.
        /// </summary>
        private Dictionary<string, MethodInfo> methodInfos;

        public DateTime MaintenancePeriodEnd { get; set; }
        public DateTime Expirationdate { get; set; }
        public string Description { get; set; }
        public int License { get; set; }
        public int FirmCode { get; set; }
        public int ProductCode { get; set; }
        public int Serial { get; set; }
        public int Box { get; set; }
        public int CpSystem { get; set; }

        /// <summary>
        /// iMaxVersion is passed as the only argument to CheckLicense.
        /// </summary>
        public WUPI_Checks(int iMaxVersion = -1)
        {
            Description = "";
            License = FirmCode = ProductCode = Serial = Box = CpSystem = 0;
            methodInfos = [];

            LogWrite(LogEventType.Information, "WUPI_Checks: START");
            try
            {
                wupiAssembly = Assembly.Load("WupiBH");
                if (wupiAssembly != null)
                {
                    type = wupiAssembly.GetType("WupiBH.BHWupiApi");
                    if (type != null)
                    {
                        // get the methods
                        foreach(string methodName in methods)
                        {
                            // GetMethod gives null when no public method has this name, and the
                            // later loops skip those names. It throws on ambiguous overloads,
                            // which the catch below handles.
                            methodInfos[methodName] = type.GetMethod(methodName);
                        }

                        // This one instance serves every call here and later calls to LastError.
                        obj = Activator.CreateInstance(type);
                        foreach (string methodName in methods)
                        {
                            if (methodInfos[methodName] == null)
                                continue;

                            switch (methodName)
                            {
                                case "CheckLicense":
                                    object[] pockvinfo = [iMaxVersion];
                                    int checkResult = (int)methodInfos[methodName].Invoke(obj, pockvinfo);
                                    // The string form of an int always parses, so License is set
                                    // whenever the call returns.
                                    if (int.TryParse(checkResult.ToString(), out int iRes))
                                    {
                                        License = iRes;
                                        // Flags are tested in the order 4, 2, 8, 1, which fixes
                                        // the line order. For example, License 6 sets 4 and 2 and
                                        // gives "Ultra\r\nStandard\r\n".
                                        if ((License & 4) == 4)
                                            Description += "Ultra" + "\r\n";
                                        if ((License & 2) == 2)
                                            Description += "Standard" + "\r\n";
                                        if ((License & 8) == 8)
                                            Description += "Server add-on" + "\r\n";
                                        if ((License & 1) == 1)
                                            Description += "Lite" + "\r\n";
                                    }
                                    break;
                                case "SubscriptionCheck":
                                    // The method must return a (DateTime, DateTime) tuple, with
                                    // Item1 as the maintenance end and Item2 as the expiration.
                                    // Any other type throws, and the names after it are not
                                    // called.
                                    var tpl = (ValueTuple<DateTime, DateTime>)methodInfos[methodName].Invoke(obj, null);
                                    DateTime dtme = tpl.Item1;
                                    DateTime dted = tpl.Item2;
                                    MaintenancePeriodEnd = dtme;
                                    Expirationdate = dted;
                                    break;
                                case "FirmCode":
                                    // Unboxing needs an exact int return; these four cases below
                                    // follow the same rule.
                                    FirmCode = (int)methodInfos[methodName].Invoke(obj, null);
                                    break;
                                case "ProductCode":
                                    ProductCode = (int)methodInfos[methodName].Invoke(obj, null);
                                    break;
                                case "Serial":
                                    Serial = (int)methodInfos[methodName].Invoke(obj, null);
                                    break;
                                case "Box":
                                    Box = (int)methodInfos[methodName].Invoke(obj, null);
                                    break;
                                case "CpSystem":
                                    CpSystem = (int)methodInfos[methodName].Invoke(obj, null);
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Only the assembly field is cleared, while type and methodInfos keep their
                // values. IsActive can therefore still be true after a failure partway through.
                wupiAssembly = null;
                LogWrite(LogEventType.Error, "WUPI_Checks: " + exc.ToString());
            }
            LogWrite(LogEventType.Information, "WUPI_Checks: END");
        }

        /// <summary>
        /// Reports only whether the API type was found, not whether the calls succeeded.
        /// </summary>
        public bool IsActive
        {
            get {return (type != null); }
        }
        public string LastError()
        {
            if (type == null)
                return "WupiBH not loaded";
            else if (methodInfos["LastError"] == null)
                return "WupiBH: LastError() not found";
            else
            {
                var result = methodInfos["LastError"].Invoke(obj, null);
                return result.ToString();
            }
        }

        #region IDisposable Support
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Empty, because the class holds nothing that needs releasing here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }
        #endregion
    }
}
