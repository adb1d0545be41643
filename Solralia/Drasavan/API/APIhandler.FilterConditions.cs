/*
 * Evaluates one filter condition, a field name paired with a string operand, against a
 * Microsoft.Xrm.Sdk Entity. The methods fall into two kinds: probes that test the runtime type
 * name of the field's value, and comparisons that convert operatorValue to a number, decimal, date
 * or text and compare it with the record's raw value or its formatted value. The numbered probes
 * and IsMissing variants repeat the same test as their unnumbered forms. Both fields must be set
 * before any method is called.
 */
using System;

using Microsoft.Xrm.Sdk;

namespace Solralia.Drasavan.API
{
    public partial class APIhandler : IPlugin
    {
        #region "Filter Condition"
        private sealed partial class FilterCondition
        {
            /// <summary>
            /// Attribute logical name, used as the key into both Attributes and FormattedValues.
            /// </summary>
            internal string field;
            /// <summary>
            /// The condition's operand kept as a string and parsed per call by each comparison, so
            /// a value that cannot be parsed throws on every evaluation. A null operand throws in
            /// the text and money comparisons.
            /// </summary>
            internal string operatorValue;

            /// <summary>
            /// Matches on the lowercased runtime type name, so only a value whose class is named
            /// Money passes; a null value in a present key throws when GetType is called.
            /// </summary>
            internal bool IsMoneyAttribute(Entity entity)
            {
                return entity.Attributes.Contains(field) && entity.Attributes[field].GetType().Name.ToLower() == "money";
            }

            /// <summary>
            /// Parses the operand with the current culture as decimal, so "12.50" matches a Money
            /// of 12.5 because decimal equality ignores scale.
            /// </summary>
            internal bool MoneyEquals(Entity record)
            {
                return record.Attributes.Contains(field) && ((Money)record.Attributes[field]).Value == Convert.ToDecimal(operatorValue.ToString());
            }

            internal bool IsInt32Attribute(Entity entity)
            {
                return entity.Attributes.Contains(field) && entity.Attributes[field].GetType().Name.ToLower() == "int32";
            }

            internal bool IsDecimalAttribute(Entity entity)
            {
                return entity.Attributes.Contains(field) && entity.Attributes[field].GetType().Name.ToLower() == "decimal";
            }

            /// <summary>
            /// Compares the display string, not the stored value, so the field must also be in
            /// FormattedValues or the indexer throws. The string is parsed with the current
            /// culture, which decides how thousands separators and decimal marks are read.
            /// </summary>
            internal bool FormattedNumberEquals(Entity record)
            {
                return record.Attributes.Contains(field) && Convert.ToDouble(record.FormattedValues[field]) == Convert.ToDouble(operatorValue);
            }

            internal bool IsDateTimeAttribute(Entity entity)
            {
                return entity.Attributes.Contains(field) && entity.Attributes[field].GetType().Name.ToLower() == "datetime";
            }

            /// <summary>
            /// Both sides pass through DateTime strings, and the default ToString drops fractions
            /// of a second. A stored 10:00:00.500 and an operand of "10:00:00" therefore compare
            /// equal, and this method returns false.
            /// </summary>
            internal bool DateNotEquals(Entity record)
            {
                return record.Attributes.Contains(field) && DateTime.Compare(Convert.ToDateTime(record.Attributes[field].ToString()), Convert.ToDateTime(operatorValue)) != 0;
            }

            internal bool FormattedTextEquals(Entity record)
            {
                // Case-insensitive through ToLower on both sides. A missing formatted value throws
                // rather than returning false.
                return record.Attributes.Contains(field) && Convert.ToString(record.FormattedValues[field]).ToLower() == operatorValue.ToLower();
            }

            internal bool TextEquals(Entity record)
            {
                // Convert.ToString turns a null attribute value into an empty string, so an empty
                // operand matches a present but null field.
                return record.Attributes.Contains(field) && Convert.ToString(record.Attributes[field]).ToLower() == operatorValue.ToLower();
            }

            internal bool IsMoneyAttribute2(Entity entity)
            {
                return entity.Attributes.Contains(field) && entity.Attributes[field].GetType().Name.ToLower() == "money";
            }

            /// <summary>
            /// The negated forms still require the field to be present. For a record without the
            /// field, MoneyEquals and MoneyNotEquals both return false, so one is not the
            /// complement of the other.
            /// </summary>
            internal bool MoneyNotEquals(Entity record)
            {
                return record.Attributes.Contains(field) && ((Money)record.Attributes[field]).Value != Convert.ToDecimal(operatorValue.ToString());
            }

            internal bool IsInt32Attribute2(Entity entity)
            {
                return entity.Attributes.Contains(field) && entity.Attributes[field].GetType().Name.ToLower() == "int32";
            }

            internal bool IsDecimalAttribute2(Entity entity)
            {
                return entity.Attributes.Contains(field) && entity.Attributes[field].GetType().Name.ToLower() == "decimal";
            }

            internal bool FormattedNumberNotEquals(Entity record)
            {
                return record.Attributes.Contains(field) && !(Convert.ToDouble(record.FormattedValues[field]) == Convert.ToDouble(operatorValue));
            }

            internal bool IsDateTimeAttribute2(Entity entity)
            {
                return entity.Attributes.Contains(field) && entity.Attributes[field].GetType().Name.ToLower() == "datetime";
            }

            internal bool DateEquals(Entity record)
            {
                return record.Attributes.Contains(field) && DateTime.Compare(Convert.ToDateTime(record.Attributes[field].ToString()), Convert.ToDateTime(operatorValue)) == 0;
            }

            internal bool FormattedTextNotEquals(Entity record)
            {
                return record.Attributes.Contains(field) && Convert.ToString(record.FormattedValues[field]).ToLower() != operatorValue.ToLower();
            }

            internal bool TextNotEquals(Entity record)
            {
                return record.Attributes.Contains(field) && Convert.ToString(record.Attributes[field]).ToLower() != operatorValue.ToLower();
            }

            internal bool IsDateTimeAttribute3(Entity entity)
            {
                return entity.Attributes.Contains(field) && entity.Attributes[field].GetType().Name.ToLower() == "datetime";
            }

            /// <summary>
            /// Written as "not less than" rather than &gt;=, which gives the same result for
            /// DateTime, including values equal to the second.
            /// </summary>
            internal bool DateNotBefore(Entity record)
            {
                return record.Attributes.Contains(field) && !(DateTime.Compare(Convert.ToDateTime(record.Attributes[field].ToString()), Convert.ToDateTime(operatorValue)) < 0);
            }

            internal bool FormattedNumberGreaterThan(Entity record)
            {
                return record.Attributes.Contains(field) && Convert.ToDouble(record.FormattedValues[field]) > Convert.ToDouble(operatorValue);
            }

            /// <summary>
            /// Converts the raw value through IConvertible, which works for int, decimal and double
            /// values. A Money value is not IConvertible and throws, so money fields need the money
            /// or formatted comparisons.
            /// </summary>
            internal bool NumberGreaterThan(Entity record)
            {
                return record.Attributes.Contains(field) && Convert.ToDouble(record.Attributes[field]) > Convert.ToDouble(operatorValue);
            }

            internal bool IsDateTimeAttribute4(Entity entity)
            {
                return entity.Attributes.Contains(field) && entity.Attributes[field].GetType().Name.ToLower() == "datetime";
            }

            internal bool DateAfter(Entity record)
            {
                // With an operand of "2020-01-01", a stored value of 00:00:00.900 that day shows
                // as midnight once fractions are dropped, so it compares equal and is not after.
                return record.Attributes.Contains(field) && DateTime.Compare(Convert.ToDateTime(record.Attributes[field].ToString()), Convert.ToDateTime(operatorValue)) > 0;
            }

            internal bool FormattedNumberGreaterOrEqual(Entity record)
            {
                return record.Attributes.Contains(field) && Convert.ToDouble(record.FormattedValues[field]) >= Convert.ToDouble(operatorValue);
            }

            internal bool NumberGreaterOrEqual(Entity record)
            {
                return record.Attributes.Contains(field) && Convert.ToDouble(record.Attributes[field]) >= Convert.ToDouble(operatorValue);
            }

            internal bool IsDateTimeAttribute5(Entity entity)
            {
                return entity.Attributes.Contains(field) && entity.Attributes[field].GetType().Name.ToLower() == "datetime";
            }

            internal bool DateNotAfter(Entity record)
            {
                return record.Attributes.Contains(field) && !(DateTime.Compare(Convert.ToDateTime(record.Attributes[field].ToString()), Convert.ToDateTime(operatorValue)) > 0);
            }

            /// <summary>
            /// Only key presence counts, so a key holding null is not missing. This is the one
            /// check that returns true for an absent field.
            /// </summary>
            internal bool IsMissing(Entity record)
            {
                return !record.Attributes.Contains(field);
            }

            internal bool FormattedNumberLessThan(Entity record)
            {
                // The same parsing rules apply as for FormattedNumberEquals. A missing formatted
                // value throws, even though the raw attribute exists.
                return record.Attributes.Contains(field) && Convert.ToDouble(record.FormattedValues[field]) < Convert.ToDouble(operatorValue);
            }

            internal bool IsMissing2(Entity record)
            {
                return !record.Attributes.Contains(field);
            }

            internal bool NumberLessThan(Entity record)
            {
                return record.Attributes.Contains(field) && Convert.ToDouble(record.Attributes[field]) < Convert.ToDouble(operatorValue);
            }

            internal bool IsDateTimeAttribute6(Entity entity)
            {
                return entity.Attributes.Contains(field) && entity.Attributes[field].GetType().Name.ToLower() == "datetime";
            }

            internal bool DateBefore(Entity record)
            {
                // With the operand "2024-03-01", a stored value on 29 February returns true, and
                // one at midnight on 1 March returns false.
                return record.Attributes.Contains(field) && DateTime.Compare(Convert.ToDateTime(record.Attributes[field].ToString()), Convert.ToDateTime(operatorValue)) < 0;
            }

            internal bool IsMissing3(Entity record)
            {
                return !record.Attributes.Contains(field);
            }

            internal bool FormattedNumberLessOrEqual(Entity record)
            {
                return record.Attributes.Contains(field) && Convert.ToDouble(record.FormattedValues[field]) <= Convert.ToDouble(operatorValue);
            }

            internal bool IsMissing4(Entity record)
            {
                return !record.Attributes.Contains(field);
            }

            internal bool NumberLessOrEqual(Entity record)
            {
                // An operand of "5" passes an int 5 as 5.0 <= 5.0. A decimal too large for double
                // precision is rounded before the comparison.
                return record.Attributes.Contains(field) && Convert.ToDouble(record.Attributes[field]) <= Convert.ToDouble(operatorValue);
            }
        }
        #endregion
    }
}
