/*
 * Chooses the smallest AccessDataType that can hold a numeric trait, based on its resolved user
 * metadata. GetExportNumberType reads the precision and range metadata. If any precision is set,
 * or the value or either bound has a fractional part, it picks a float type through
 * GetExportFloatType. Otherwise it passes the integer range, widened to include the current value,
 * to GetExportIntType.
 */
using System;
using System.Linq;
using Elravo.Models.General.ModelCustomization;
using Elravo.Models.General.ModelCustomization.Tools;
using Elravo.Reporting.Shared;
using Elravo.Utils.StaticUtils;

namespace Elravo.Reporting.AccessExport.Bundles
{
    internal class ExportLayoutHelper
    {
        #region WRITE HELPER

        /// <summary>
        /// A range of exactly 0 to 0 gives DWord. With a negative minimum, the first signed type
        /// covering both bounds is chosen: -5..100 gives Byte and -5..200 gives Word. Otherwise the
        /// first unsigned type above the maximum is chosen: 0..255 gives UnsignedByte and 0..256
        /// gives UnsignedWord.
        /// </summary>
        private static AccessDataType GetExportIntType(Double aMinValue, Double aMaxValue)
        {           
            if (aMinValue == 0 && aMaxValue == 0)
            {
                return AccessDataType.DWord;
            }
            else if (aMinValue < 0)
            {
                //I'm assuming that they're looking for minimum sizeof value needed in binary layout, (thus byte/word/dword)
                //and because we're working in doubles here this is all a bit...well abusive. BUT it works JUST fine

                if (aMinValue >= SByte.MinValue && aMaxValue < (SByte.MaxValue + 1))
                {
                    return AccessDataType.Byte;
                }
                if (aMinValue >= Int16.MinValue && aMaxValue < (Int16.MaxValue + 1))
                {
                    return AccessDataType.Word;
                }
                // Adding 1.0 makes the bound a double, since Int32.MaxValue + 1 in integer
                // arithmetic would overflow. The same holds for the UInt32 bound below.
                if (aMinValue >= Int32.MinValue && aMaxValue < (Int32.MaxValue + 1.0))
                {
                    return AccessDataType.DWord;
                }
                return AccessDataType.QWord;
            }
            else
            {
                if (aMaxValue < (Byte.MaxValue + 1))
                {
                    return AccessDataType.UnsignedByte;
                }
                if (aMaxValue < (UInt16.MaxValue + 1))
                {
                    return AccessDataType.UnsignedWord;
                }
                if (aMaxValue < (UInt32.MaxValue + 1.0))
                {
                    return AccessDataType.UnsignedDWord;
                }
                return AccessDataType.UnsignedQWord;
            }
        }

        /// <summary>
        /// Precision below 6 gives Float and 6 or more gives Double. For example, 2 gives Float and
        /// 6 gives Double.
        /// </summary>
        private static AccessDataType GetExportFloatType(Int32 aPrecision)
        {
            AccessDataType type = AccessDataType.Double;
            if (aPrecision < 6)
            {
                type = AccessDataType.Float;
            }

            return type;
        }

        public static AccessDataType GetExportNumberType(TraitOverride aTrait)
        {
            Int32 precision = 0;
            Int32 min = 0;
            Int32 max = 0;
            Double minv = 0.0;
            Double maxv = 0.0;
            Double value = 0.0;

            TraitManager.Instance.TryToGetResolvedUserMetaData<Int32>(aTrait, "Precision", TraitOverrideMetaData.MetaDataTypes.User, ref precision);
            TraitManager.Instance.TryToGetResolvedUserMetaData<Int32>(aTrait, "MinPrecision", TraitOverrideMetaData.MetaDataTypes.User, ref min);
            TraitManager.Instance.TryToGetResolvedUserMetaData<Int32>(aTrait, "MaxPrecision", TraitOverrideMetaData.MetaDataTypes.User, ref max);
            TraitManager.Instance.TryToGetResolvedUserMetaData<Double>(aTrait, "MinValue", TraitOverrideMetaData.MetaDataTypes.User, ref minv);
            TraitManager.Instance.TryToGetResolvedUserMetaData<Double>(aTrait, "MaxValue", TraitOverrideMetaData.MetaDataTypes.User, ref maxv);
            TraitManager.Instance.TryToGetResolvedUserMetaData<Double>(aTrait, "Value", TraitOverrideMetaData.MetaDataTypes.User, ref value);

            //anything not a whole number (or that with a whole number that's too large for an Int32?) has to be a Float.
            if (precision > 0 || min > 0 || max > 0 || 
                Math.Abs(value - Math.Truncate(value)) > 1e-011 || Math.Abs(minv - Math.Truncate(minv)) > 1e-011 || Math.Abs(maxv - Math.Truncate(maxv)) > 1e-011)
            {
                // MinPrecision only routes into this branch. The Float/Double choice uses the
                // larger of Precision and MaxPrecision.
                return GetExportFloatType(Math.Max(precision, max));
            }

            // The range is widened to include the current value. For example, MinValue 0, MaxValue
            // 10 and Value -3 give the range -3..10, and therefore Byte.
            Double inclMinV = Math.Truncate(Math.Min(minv, value));
            Double inclMaxV = Math.Truncate(Math.Max(maxv, value));             
            return GetExportIntType(inclMinV, inclMaxV);
        }
        #endregion
    }
}
