/*
 * Exception that carries the business model involved in a hash collision, read through Model. It
 * passes no message to the base exception.
 */
using System;

namespace Elravo.Reporting.AccessExport
{
    internal class HashCollisionException : Exception
    {
        private Elravo.ModelFramework.BusinessModel mModel;

        public ModelFramework.BusinessModel Model
        {
            get { return this.mModel; }
        }

        public HashCollisionException(ModelFramework.BusinessModel aModel)
        {
            this.mModel = aModel;
        }
    }
}
