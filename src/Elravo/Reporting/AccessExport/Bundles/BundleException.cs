/*
 * Exception for bundle errors whose message goes through the shared text repository at
 * construction, so RootModel.Instance must be available before one is created.
 */
using System;

using Elravo.ModelFramework;

namespace Elravo.Reporting.AccessExport.Bundles
{
    internal class BundleException : Exception
    {

        /// <summary>
        /// This form takes no parameters and calls LocalizeStringNoFormat, while the overloads
        /// below pass one to three parameters on to LocalizeString.
        /// </summary>
        public BundleException(String aMessage) : base(RootModel.Instance.TextRepository.LocalizeStringNoFormat(aMessage)) {
        }

        public BundleException(String aMessage, object aParam1) : base(RootModel.Instance.TextRepository.LocalizeString(aMessage, aParam1)) {
        }

        public BundleException(String aMessage, object aParam1, object aParam2) : base(RootModel.Instance.TextRepository.LocalizeString(aMessage, aParam1, aParam2)) {
        }

        public BundleException(String aMessage, object aParam1, object aParam2, object aParam3) : base(RootModel.Instance.TextRepository.LocalizeString(aMessage, aParam1, aParam2, aParam3)) {
        }

    }

}
