using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace SolriNix
{
    /// <summary>
    /// Base for instrument drivers. Init is the only way that registers a driver, and only
    /// when Open succeeds.
    /// </summary>
    public abstract class CDrv
    {

        #region Variables and constructors

        /// <summary>
        /// Shared by every driver type. Nothing ever removes an entry, so a closed driver
        /// stays findable by address.
        /// </summary>
        private static List<CDrv> DriverInstances = new List<CDrv>();


        public const string EXCEPTION_OPEN_FAIL = "Open Failed";
        public bool IsOpen;
        public string Address;
        public int TimeOut=10;


        #endregion

        #region Abstract methods

        protected abstract bool Open();

        protected abstract bool Close();

        #endregion

        #region How an interface searches for its instrument by type

       /// <summary>
       /// Returns true when the passed address can be used as a GPIB address. An empty address
       /// falls back to the default. The check ignores case, so "GPIB0::5" and "gpib0::5" both
       /// match. Any other text returns false with an empty result.
       /// </summary>
       public static bool  ResolveGpib(string PassedAddress, string DefaultAddress, out string AddressToBeUsed)
        {
            AddressToBeUsed = "";
            if (PassedAddress == "")
            {
                AddressToBeUsed = DefaultAddress;
                return true;
            }
            string TempAddress = PassedAddress.ToLower();
            if (TempAddress.Contains("gpib"))
            {
                AddressToBeUsed = PassedAddress;
                return true;
            }
        
            return false;
        }

        /// <summary>
        /// This is the reverse of ResolveGpib: any non-empty address without "tcpip" in it is
        /// accepted as it stands. A null address is not handled, because ToLower would throw on it.
        /// </summary>
        public static bool  ResolveLan(string PassedAddress, string DefaultAddress, out string AddressToBeUsed)
        {
          
            AddressToBeUsed = "";
            if (PassedAddress == "")
            {
                AddressToBeUsed = DefaultAddress;
                return true;
            }
            string TempAddress = PassedAddress.ToLower();
            if (!TempAddress.Contains("tcpip"))
            {
                AddressToBeUsed = PassedAddress;
                return true;
            }
            return false;
        }

        #endregion

        # region Constructors methods

        public static CDrv GetDriverInstanceFromArray( string Address)
        {
           
            // The first exact, case-sensitive match wins. When no driver is registered for the
            // address, the result is null.
            foreach (CDrv tempDriver in DriverInstances)
                if (tempDriver.Address == Address)
                    return tempDriver;

            return null;

        }

        #region Initializers

        public static bool Init(CDrv DriverObject, string Address,int TimeOut)
        {

            DriverObject.Address = Address;
            DriverObject.TimeOut = TimeOut;
            // Address and TimeOut are set before Open, so Open can read them. A failed open is
            // still followed by Close, so a half-opened connection is released.
            if (DriverObject.Open() == false)
            {
                DriverObject.Close();
                return false;
            }
            DriverInstances.Add(DriverObject);
            return true;
        }

        #endregion

        #endregion

        #region Error processing

        // when you have a regular existing exception thrown by the driver, you dont have to call throwEx(<string>)
        // instead you call throwEx(<ex>). This does the same as throwEx(string), but on a  pre built exception.
        public void ThrowEx(Exception ex)
        {
            ThrowEx(ex.Message);
        }

        // this throws an exception in the driver.
        // the statndard format of all exceptions in the driver are of the form
        // "Exception reported at <method_call_name> with <address> error reported (perhaps exception.message)
        // stack 
        public void ThrowEx(string Message)
        {
           
            // Frame 1 is the method that called ThrowEx. When the call comes through
            // ThrowEx(Exception), that frame is the overload instead. The line number is 0 when no
            // symbols are present.
            StackTrace CallStack = new StackTrace(0,true);
            
            StackFrame FrameWithException = CallStack.GetFrame(1);
            
            string AddressString = this.Address;
            if (AddressString == null)
                AddressString = "unknown";
            string ExceptionName = string.Format("'{0}:{1}' at 'Line {2}' ({3}) reported '{4}'", FrameWithException.GetMethod().DeclaringType.Name, FrameWithException.GetMethod().Name, FrameWithException.GetFileLineNumber(), AddressString, Message);

            throw new Exception(ExceptionName);
        }

        #endregion

    }
}
