/*
 * Narrows an in-memory list of Dataverse entities using two optional JSON inputs from the plugin's
 * parameter collection, and returns the result without querying again. The "categoryList" array
 * runs first. Each entry for the current "entity" names an attribute and a '|'-separated list of
 * values, and each value narrows the list in turn while records that lack the attribute are
 * carried along. The "gridFilterDetails" object then runs on what survived. Its "filters" array
 * holds single field/operator/value conditions or nested groups with their own "logic", combined
 * either by narrowing ("and") or by union into an accumulated result. The gt, gte, lt and lte
 * operators compare through CompareFieldValue, which handles dates, Money and values convertible
 * to decimal.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Client;
using System;
using System.ServiceModel;
using System.Linq;
using Microsoft.Xrm.Sdk.Messages;
using System.Runtime.Serialization.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Security.Cryptography;


namespace Solralia.Drasavan.API
{
    public partial class APIhandler : IPlugin
    {
        /// <summary>
        /// Takes the request parameters and the retrieved records, and returns the surviving
        /// records. Most steps build a new list with Where/ToList and reassign the local variable.
        /// Without either parameter key the same list object comes back unchanged. Any exception
        /// from JSON parsing, date parsing, casting or number conversion reaches the caller through
        /// the rethrow at the end.
        /// </summary>
        List<Entity> FilterRecords(Dictionary<string, object> parameterColl, List<Entity> records)
        {
            // Scratch list for one condition's output. In the category phase it holds the records
            // lacking the attribute so they can be appended back. In the grid phase it holds each
            // condition's matches.
            List<Entity> matchingRecords = new List<Entity>();
            // Accumulated grid result, shared by every grid entry. An empty list means no
            // condition has produced a result yet, so the code tests Count == 0 rather than null.
            // It becomes the return value whenever gridFilterDetails is present.
            List<Entity> mainRecords = new List<Entity>();


            // Maps an attribute logical name to its raw values string for the requested entity. A
            // repeated attribute name for the same entity makes Dictionary.Add throw
            // ArgumentException, which reaches the caller.
            Dictionary<string, string> attValues = new Dictionary<string, string>();
            try
            {
                // When this key is present, "entity" must also be present, because the dictionary
                // indexer throws KeyNotFoundException for a missing key.
                if (parameterColl.ContainsKey("categoryList"))
                {
                    // The parameter is stringified and reparsed, so it may arrive as a JSON string
                    // or as a JToken. Each entry needs entityName, attributeName and values; a
                    // missing property yields null, and the ToString call on it throws.
                    JArray jsonArray = JArray.Parse(parameterColl["categoryList"].ToString());
                    foreach (var item in jsonArray)
                    {
                        JObject jsonData = JObject.Parse(item.ToString());
                        // The entity match is an exact, case-sensitive string comparison. Entries
                        // for any other entity are skipped.
                        if (jsonData["entityName"].ToString() == parameterColl["entity"].ToString())
                        {
                            attValues.Add(jsonData["attributeName"].ToString(), jsonData["values"].ToString());
                        }

                    }
                    // Attributes are applied one after another to the same shrinking list. A
                    // record must satisfy every attribute's values, or lack the attribute, to
                    // survive.
                    foreach (var att in attValues)
                    {
                        #region "Advanced Filter Block"
                        // Values are applied in sequence, each against the previous result, not
                        // unioned. For example, "A|B" on one attribute first keeps records equal
                        // to A plus those lacking it. B is then tested on that list, so only the
                        // records lacking the attribute remain. Empty segments from doubled or
                        // trailing '|' are skipped by the check below.
                        foreach (var val in att.Value.Split('|'))
                        {
                            if (!string.IsNullOrEmpty(val))
                            {
                                #region "Advanced Filter Condition"
                                // A value containing any of these blank words, in any case,
                                // selects records without the attribute. It is a substring test,
                                // so a longer word that contains one of them also takes this path.
                                if (val.ToLower().Contains("blank") || val.ToLower().Contains("blanc") || val.ToLower().Contains("leer") || val.ToLower().Contains("em branco") || val.ToLower().Contains("blanco") || val.ToLower().Contains("boş"))
                                {
                                    // Only presence in the attribute collection is checked. A
                                    // record that carries the key is dropped whatever its value.
                                    records = records.Where(e => e.Attributes.Contains(att.Key) == false).ToList();
                                }
                                else if (val.ToLower().Contains(">="))
                                {
                                    // For ">=", records lacking the attribute are set aside, the
                                    // rest are filtered numerically, and the set-aside records are
                                    // appended. They survive but move to the end of the list.
                                    if (records.Any(e => e.Attributes.Contains(att.Key) == false))
                                    {
                                        matchingRecords = records.Where(e => e.Attributes.Contains(att.Key) == false).ToList();
                                        // The prefix is stripped in two passes: ">=100" becomes
                                        // "=100" and then "100". A record value converting to 150
                                        // is kept and 99.5 is dropped. Both sides go through
                                        // Convert.ToDecimal, so a value that is not convertible
                                        // throws.
                                        records = records.Where(e => e.Attributes.Contains(att.Key) && Convert.ToDecimal(e.Attributes[att.Key]) >= Convert.ToDecimal(val.TrimStart('>').TrimStart('=').ToString())).ToList();
                                        records = records.Concat(matchingRecords).ToList();
                                        // Reset so the next value does not append records set
                                        // aside for this one.
                                        matchingRecords = new List<Entity>();
                                    }
                                    else
                                    {
                                        // In this branch every record has the attribute, so the
                                        // set-aside list is empty and the indexer below always
                                        // finds the key.
                                        matchingRecords = records.Where(e => e.Attributes.Contains(att.Key) == false).ToList();
                                        records = records.Where(e => Convert.ToDecimal(e.Attributes[att.Key]) >= Convert.ToDecimal(val.TrimStart('>').TrimStart('=').ToString())).ToList();
                                        records = records.Concat(matchingRecords).ToList();
                                        matchingRecords = new List<Entity>();
                                    }

                                }
                                else if (val.ToLower().Contains(" - ")) // Date range
                                {
                                    // A date range is two dates joined by " - ". Splitting on '-'
                                    // gives the start as part 0 and the end as part 1, each
                                    // trimmed and parsed exactly with "MM/d/yyyy". MM needs two
                                    // digits, d takes one or two, and any other layout throws
                                    // FormatException.
                                    if (records.Any(e => e.Attributes.Contains(att.Key) == false))
                                    {
                                        matchingRecords = records.Where(e => e.Attributes.Contains(att.Key) == false).ToList();
                                        // Both bounds are inclusive and compare calendar dates
                                        // only, so the time of day on the record value is ignored.
                                        // The record value is turned into text and read back with
                                        // Convert.ToDateTime, which relies on the current culture
                                        // parsing its own output. With a null provider, the '/' in
                                        // the format stands for the current culture's date
                                        // separator.
                                        records = records.Where(e => e.Attributes.Contains(att.Key) && Convert.ToDateTime(e.Attributes[att.Key].ToString()).Date >= DateTime.ParseExact(val.Split('-')[0].ToString().Trim(), "MM/d/yyyy", null).Date && Convert.ToDateTime(e.Attributes[att.Key].ToString()).Date <= DateTime.ParseExact(val.Split('-')[1].ToString().Trim(), "MM/d/yyyy", null).Date).ToList();
                                        records = records.Concat(matchingRecords).ToList();
                                        matchingRecords = new List<Entity>();
                                    }
                                    else if (records.Any(e => e.Attributes.Contains(att.Key)))
                                    {
                                        // Reached when every record carries the attribute. The
                                        // bounds are parsed once before the query rather than for
                                        // each record, with the same inclusive date-only
                                        // comparison as above.
                                        matchingRecords = records.Where(e => e.Attributes.Contains(att.Key) == false).ToList();
                                        DateTime startDate = DateTime.ParseExact(val.Split('-')[0].ToString().Trim(), "MM/d/yyyy", null);
                                        DateTime endDate = DateTime.ParseExact(val.Split('-')[1].ToString().Trim(), "MM/d/yyyy", null);
                                        records = records.Where(e => Convert.ToDateTime(e.Attributes[att.Key].ToString()).Date >= startDate.Date && Convert.ToDateTime(e.Attributes[att.Key].ToString()).Date <= endDate.Date).ToList();
                                        records = records.Concat(matchingRecords).ToList();
                                        matchingRecords = new List<Entity>();
                                    }
                                    else
                                    {
                                        matchingRecords = records.Where(e => e.Attributes.Contains(att.Key) == false).ToList();
                                        records = records.Where(e => e.Attributes.Contains(att.Key) && e.Attributes[att.Key].ToString().ToLower() == val.ToLower()).ToList();
                                        records = records.Concat(matchingRecords).ToList();
                                        matchingRecords = new List<Entity>();
                                    }
                                }

                                else
                                {
                                    // Plain values: when some records lack the attribute, those
                                    // records are kept along with records whose value text equals
                                    // the filter value.
                                    if (records.Any(e => e.Attributes.Contains(att.Key) == false))
                                    {
                                        matchingRecords = records.Where(e => e.Attributes.Contains(att.Key) == false).ToList();
                                        // A whole-string match ignoring case through ToLower on
                                        // both sides: "Open" matches a value whose ToString gives
                                        // "open", but not "Opened".
                                        records = records.Where(e => e.Attributes.Contains(att.Key) && e.Attributes[att.Key].ToString().ToLower() == val.ToLower()).ToList();
                                        records = records.Concat(matchingRecords).ToList();
                                        matchingRecords = new List<Entity>();
                                    }
                                    else if (records.Any(e => e.Attributes[att.Key] is OptionSetValue) || records.Any(e => e.Attributes[att.Key] is bool))
                                    {
                                        matchingRecords = records.Where(e => e.Attributes.Contains(att.Key) == false).ToList();
                                        records = records.Where(e => e.Attributes[att.Key] != null && (e.Attributes[att.Key] is OptionSetValue ? ((OptionSetValue)e.Attributes[att.Key]).Value.ToString() == val : e.Attributes[att.Key].ToString().ToLower() == val.ToLower())).ToList();
                                        records = records.Concat(matchingRecords).ToList();
                                        matchingRecords = new List<Entity>();
                                    }
                                    else
                                    {
                                        // Each query ends in ToList inside the try, so an
                                        // exception raised while the predicate runs is thrown here
                                        // and caught below. Leaving evaluation deferred would move
                                        // that exception past this try.
                                        try
                                        {
                                            matchingRecords = records.Where(e => e.Attributes.Contains(att.Key) == false).ToList();
                                            records = records.Where(e => e.Attributes[att.Key] != null && e.Attributes[att.Key].ToString().ToLower() == val.ToLower()).ToList();
                                            records = records.Concat(matchingRecords).ToList();
                                            matchingRecords = new List<Entity>();
                                        }
                                        catch (Exception) // Try Catch Added for Lookup Area Filter
                                        {
                                            // Fallback compares the lookup's display Name ignoring
                                            // case. Values that are not EntityReference make the
                                            // cast throw, and that exception propagates.
                                            matchingRecords = records.Where(e => e.Attributes.Contains(att.Key) == false).ToList();
                                            records = records.Where(e => e.Attributes[att.Key] != null && ((EntityReference)e.Attributes[att.Key]).Name.ToLower() == val.ToLower()).ToList();
                                            records = records.Concat(matchingRecords).ToList();
                                            matchingRecords = new List<Entity>();
                                        }
                                    }
                                }
                                #endregion
                            }
                        }
                        #endregion
                    }
                }
                // Grid filters run on the category-filtered list. The payload needs a "filters"
                // array. Each entry is either a group with its own "logic" and "filters", or a
                // single condition with "field", "operator" and "value".
                if (parameterColl.ContainsKey("gridFilterDetails"))
                {
                    // Parsed from string form; a missing "filters" property yields null, and its
                    // ToString call throws.
                    JObject gridFilterDetails = JObject.Parse(parameterColl["gridFilterDetails"].ToString());
                    JArray finalJsonArray = JArray.Parse(gridFilterDetails["filters"].ToString());

                    // Entries run in order and share mainRecords. The outcome of earlier entries
                    // therefore decides the starting list for later ones.
                    foreach (var jsonObj in finalJsonArray)
                    {
                        JObject jsonData = JObject.Parse(jsonObj.ToString());
                        // A group is told apart from a single condition only by having a non-null
                        // "filters" property.
                        if (jsonData["filters"] != null) // complex filters
                        {
                            // A group starts from the accumulated result when one exists.
                            // Otherwise it starts from the current records, which for the first
                            // entry are the category-filtered list.
                            if (mainRecords.Count != 0)
                            {
                                records = mainRecords;
                            }
                            // Only the exact string "and" selects narrowing. Any other value,
                            // including "And", is treated as union.
                            bool isAndOperator = jsonData["logic"].ToString() == "and" ? true : false;
                            JArray jsonArray = JArray.Parse(jsonData["filters"].ToString());
                            foreach (var item in jsonArray)
                            {
                                JObject json = JObject.Parse(item.ToString());
                                // The field is used directly as an attribute logical name. The
                                // value is kept as text and compared after string conversion,
                                // decimal conversion or date parsing, depending on the operator.
                                string field = json["field"].ToString();
                                string operatorValue = json["value"].ToString();

                                // A condition on this field is not tested against attributes. The
                                // else branch replaces the accumulated result with the current
                                // list, so the condition lets everything through.
                                if (field != "travelDistanceInfoLabel")
                                {
                                    // Text operators first test the lookup display Name. For
                                    // non-lookup attributes the cast throws inside ToList, and the
                                    // catch repeats the test on the value's ToString. Both sides
                                    // are lowercased, so "ab" startswith matches "Abc". Records
                                    // lacking the field are excluded.
                                    if (json["operator"].ToString() == "startswith")
                                    {

                                        try
                                        {
                                            matchingRecords = records.Where(e => e.Attributes.Contains(field) && ((EntityReference)e.Attributes[field]).Name.ToLower().StartsWith(operatorValue.ToLower())).ToList();
                                        }
                                        catch (Exception)
                                        {
                                            matchingRecords = records.Where(e => e.Attributes.Contains(field) && e.Attributes[field].ToString().ToLower().StartsWith(operatorValue.ToLower())).ToList();
                                        }
                                    }
                                    else if (json["operator"].ToString() == "endswith")
                                    {
                                        // Same lookup-then-text pattern, testing the end of the
                                        // string ignoring case.
                                        try
                                        {
                                            matchingRecords = records.Where(e => e.Attributes.Contains(field) && ((EntityReference)e.Attributes[field]).Name.ToLower().EndsWith(operatorValue.ToLower())).ToList();
                                        }
                                        catch (Exception)
                                        {
                                            matchingRecords = records.Where(e => e.Attributes.Contains(field) && e.Attributes[field].ToString().ToLower().EndsWith(operatorValue.ToLower())).ToList();
                                        }
                                    }
                                    else if (json["operator"].ToString() == "contains")
                                    {
                                        // Same pattern with a substring test, e.g. "bc" matches
                                        // "ABCD".
                                        try
                                        {
                                            matchingRecords = records.Where(e => e.Attributes.Contains(field) && ((EntityReference)e.Attributes[field]).Name.ToLower().Contains(operatorValue.ToLower())).ToList();
                                        }
                                        catch (Exception)
                                        {
                                            matchingRecords = records.Where(e => e.Attributes.Contains(field) && e.Attributes[field].ToString().ToLower().Contains(operatorValue.ToLower())).ToList();
                                        }

                                    }
                                    else if (json["operator"].ToString() == "doesnotcontain")
                                    {
                                        // The negated test is joined with ||, so unlike the other
                                        // text operators this one keeps records that lack the
                                        // field.
                                        try
                                        {
                                            matchingRecords = records.Where(e => e.Attributes.Contains(field) == false || ((EntityReference)e.Attributes[field]).Name.ToLower().Contains(operatorValue.ToLower()) == false).ToList();
                                        }
                                        catch (Exception)
                                        {
                                            matchingRecords = records.Where(e => e.Attributes.Contains(field) == false || e.Attributes[field].ToString().ToLower().Contains(operatorValue.ToLower()) == false).ToList();
                                        }
                                    }
                                    else if (json["operator"].ToString() == "eq")
                                    {
                                        // This test checks only the field name, so for statecode
                                        // every record is compared by the OptionSetValue number:
                                        // "0" keeps records whose statecode value is 0. Every
                                        // record must then carry statecode as an OptionSetValue,
                                        // or the lookup or cast throws.
                                        if (records.Any(e => e.Attributes.Contains(field) && field == "statecode"))
                                        {
                                            matchingRecords = records.Where(e => ((OptionSetValue)e.Attributes[field]).Value.ToString() == operatorValue).ToList();
                                        }
                                        else if (records.Any(e => e.Attributes.Contains(field) && e.Attributes[field] is EntityReference && ((EntityReference)e.Attributes[field]).Id.ToString() == operatorValue) || records.Any(e => e.Attributes.Contains(field) && e.Attributes[field] is Guid && e.Attributes[field].ToString() == operatorValue))
                                        {
                                            // Chosen only when at least one record's lookup Id or
                                            // Guid value equals the filter text. All records are
                                            // then compared by Id text, so a record id string
                                            // keeps every record pointing to that row. Guid text
                                            // is lowercase with hyphens, so the filter value must
                                            // match that case.
                                            matchingRecords = records.Where(e => e.Attributes.Contains(field) && (e.Attributes[field] is EntityReference ? ((EntityReference)e.Attributes[field]).Id.ToString() : Convert.ToString(e.Attributes[field])) == operatorValue).ToList();
                                        }
                                        else if (records.Any(e => e.Attributes.Contains(field) && e.Attributes[field] is EntityReference))
                                        {
                                            // With no Id match but some lookup present, the value
                                            // is treated as a display name and compared ignoring
                                            // case.
                                            matchingRecords = records.Where(e => e.Attributes.Contains(field) && ((EntityReference)e.Attributes[field]).Name.ToLower() == operatorValue.ToLower()).ToList();
                                        }
                                        else
                                        {
                                            // For other types the lookup cast is tried first; when
                                            // it throws, the catch falls back to whole-string text
                                            // equality ignoring case.
                                            try
                                            {
                                                matchingRecords = records.Where(e => e.Attributes.Contains(field) && ((EntityReference)e.Attributes[field]).Name.ToLower() == operatorValue.ToLower()).ToList();
                                            }
                                            catch (Exception)
                                            {
                                                matchingRecords = records.Where(e => e.Attributes.Contains(field) && e.Attributes[field].ToString().ToLower() == operatorValue.ToLower()).ToList();
                                            }
                                        }
                                    }
                                    else if (json["operator"].ToString() == "neq")
                                    {
                                        // neq mirrors eq branch for branch with the test negated.
                                        // Except for statecode, each branch also keeps records
                                        // that lack the field.
                                        if (records.Any(e => e.Attributes.Contains(field) && field == "statecode"))
                                        {
                                            matchingRecords = records.Where(e => ((OptionSetValue)e.Attributes[field]).Value.ToString() != operatorValue).ToList();
                                        }
                                        else if (records.Any(e => e.Attributes.Contains(field) && e.Attributes[field] is EntityReference && ((EntityReference)e.Attributes[field]).Id.ToString() == operatorValue) || records.Any(e => e.Attributes.Contains(field) && e.Attributes[field] is Guid && e.Attributes[field].ToString() == operatorValue))
                                        {
                                            // Records holding a different Id, and records without
                                            // the field, are kept.
                                            matchingRecords = records.Where(e => e.Attributes.Contains(field) == false || (e.Attributes[field] is EntityReference ? ((EntityReference)e.Attributes[field]).Id.ToString() : Convert.ToString(e.Attributes[field])) != operatorValue).ToList();
                                        }
                                        else if (records.Any(e => e.Attributes.Contains(field) && e.Attributes[field] is EntityReference))
                                        {
                                            matchingRecords = records.Where(e => e.Attributes.Contains(field) == false || ((EntityReference)e.Attributes[field]).Name.ToLower() != operatorValue.ToLower()).ToList();
                                        }
                                        else
                                        {
                                            try
                                            {
                                                matchingRecords = records.Where(e => e.Attributes.Contains(field) == false || ((EntityReference)e.Attributes[field]).Name.ToLower() != operatorValue.ToLower()).ToList();
                                            }
                                            catch (Exception)
                                            {
                                                matchingRecords = records.Where(e => e.Attributes.Contains(field) == false || e.Attributes[field].ToString().ToLower() != operatorValue.ToLower()).ToList();
                                            }
                                        }
                                    }
                                    else if (json["operator"].ToString() == "gt")
                                    {
                                        // When at least one record has the field, the ordering
                                        // operators use CompareFieldValue and exclude records
                                        // without it. No try guards this call, so a value it
                                        // cannot convert throws to the caller.
                                        if (records.Any(e => e.Attributes.Contains(field)))
                                        {
                                            matchingRecords = records.Where(e => e.Attributes.Contains(field) && CompareFieldValue(e.Attributes[field], operatorValue) > 0).ToList();
                                        }
                                        else
                                        {
                                            // Reached only when no record carries the field.
                                            try
                                            {
                                                matchingRecords = records.Where(e => ((EntityReference)e.Attributes[field]).Name.ToLower().Contains("")).ToList();
                                            }
                                            catch (Exception)
                                            {
                                                // The filter value is parsed with DateTime.Parse in
                                                // the current culture and shifted with ToLocalTime,
                                                // the same conversion that CompareFieldValue applies
                                                // to dates.
                                                matchingRecords = records.Where(e => e.Attributes.Contains(field) && e.Attributes[field] != null && Convert.ToDateTime(e.Attributes[field]) > DateTime.Parse(operatorValue).ToLocalTime()).ToList();
                                            }
                                        }

                                    }
                                    else if (json["operator"].ToString() == "gte") // records where (s) greater than or equal (>=) them (number) 
                                    {
                                        if (records.Any(e => e.Attributes.Contains(field)))
                                        {
                                            // gte keeps values equal to the bound: a record value
                                            // of 100 against "100" compares to 0 and is kept.
                                            matchingRecords = records.Where(e => e.Attributes.Contains(field) && CompareFieldValue(e.Attributes[field], operatorValue) >= 0).ToList();
                                        }
                                        else
                                        {
                                            try
                                            {
                                                matchingRecords = records.Where(e => ((EntityReference)e.Attributes[field]).Name.ToLower().Contains("")).ToList();
                                            }
                                            catch (Exception)
                                            {
                                                matchingRecords = records.Where(e => e.Attributes.Contains(field) && e.Attributes[field] != null && Convert.ToDateTime(e.Attributes[field]) >= DateTime.Parse(operatorValue).ToLocalTime()).ToList();
                                            }
                                        }
                                    }
                                    else if (json["operator"].ToString() == "lt")
                                    {
                                        if (records.Any(e => e.Attributes.Contains(field)))
                                        {
                                            // lt keeps strictly smaller values: Money 99 against
                                            // "100" compares negative and is kept, while 100 is
                                            // not.
                                            matchingRecords = records.Where(e => e.Attributes.Contains(field) && CompareFieldValue(e.Attributes[field], operatorValue) < 0).ToList();
                                        }
                                        else
                                        {
                                            try
                                            {
                                                List<Entity> LookupMatchingRecords = records.Where(e => ((EntityReference)e.Attributes[field]).Name.ToLower().Contains("")).ToList();
                                                matchingRecords = records.Where(e => ((EntityReference)e.Attributes[field]).Name.ToLower().Contains("")).ToList();
                                                matchingRecords = matchingRecords.Concat(LookupMatchingRecords).ToList(); // merge date and lookup records
                                            }
                                            catch (Exception)
                                            {
                                                List<Entity> dateMatchingRecords = records.Where(e => e.Attributes.Contains(field) && e.Attributes[field] != null && Convert.ToDateTime(e.Attributes[field]) <= DateTime.Parse(operatorValue).ToLocalTime()).ToList();
                                                matchingRecords = records.Where(e => e.Attributes.Contains(field) && e.Attributes[field] != null && Convert.ToDateTime(e.Attributes[field]) < DateTime.Parse(operatorValue).ToLocalTime()).ToList();
                                                matchingRecords = matchingRecords.Concat(dateMatchingRecords).ToList();
                                            }
                                        }
                                    }
                                    else if (json["operator"].ToString() == "lte")
                                    {
                                        if (records.Any(e => e.Attributes.Contains(field)))
                                        {
                                            // lte keeps values up to and including the bound,
                                            // using the same CompareFieldValue sign test.
                                            matchingRecords = records.Where(e => e.Attributes.Contains(field) && CompareFieldValue(e.Attributes[field], operatorValue) <= 0).ToList();
                                        }
                                        else
                                        {
                                            try
                                            {
                                                List<Entity> LookupMatchingRecords = records.Where(e => ((EntityReference)e.Attributes[field]).Name.ToLower().Contains("")).ToList();
                                                matchingRecords = records.Where(e => ((EntityReference)e.Attributes[field]).Name.ToLower().Contains("")).ToList();
                                                matchingRecords = matchingRecords.Concat(LookupMatchingRecords).ToList(); // merge date and lookup records
                                            }
                                            catch (Exception)
                                            {
                                                List<Entity> dateMatchingRecords = records.Where(e => e.Attributes.Contains(field) && e.Attributes[field] != null && Convert.ToDateTime(e.Attributes[field]) <= DateTime.Parse(operatorValue).ToLocalTime()).ToList();
                                                matchingRecords = records.Where(e => e.Attributes.Contains(field) && e.Attributes[field] != null && Convert.ToDateTime(e.Attributes[field]) < DateTime.Parse(operatorValue).ToLocalTime()).ToList();
                                                matchingRecords = matchingRecords.Concat(dateMatchingRecords).ToList();
                                            }
                                        }
                                    }

                                    // The first condition that runs seeds the accumulated result.
                                    // Because the test is on Count, an empty result lets the next
                                    // condition seed it again.
                                    if (mainRecords.Count == 0)
                                    {
                                        mainRecords = matchingRecords;
                                    }
                                    // For union, records is left unchanged, so every condition in
                                    // a group is evaluated against the group's starting list.
                                    // Matches are added to the accumulated list unless
                                    // List.Contains already finds them.
                                    if (!isAndOperator)
                                    {
                                        // Reference check: right after seeding, mainRecords and
                                        // matchingRecords are the same list, and the union would
                                        // have nothing to add.
                                        if (mainRecords != matchingRecords)
                                        {
                                            foreach (Entity en in matchingRecords)
                                                if (!mainRecords.Contains(en)) mainRecords.Add(en);
                                        }
                                    }
                                    else
                                    {
                                        // For "and", the next condition runs against these
                                        // matches, so conditions narrow in sequence. An empty
                                        // match leaves nothing for the rest of the group.
                                        records = mainRecords = matchingRecords;
                                    }
                                }
                                else
                                {
                                    // A pass-through condition replaces the accumulated result
                                    // with the current list, discarding matches gathered earlier
                                    // in the group.
                                    mainRecords = records;
                                }
                            }
                            // The group's outcome becomes the input of the next top-level entry.
                            records = mainRecords;

                        }
                        else // simple filters
                        {
                            // Single conditions use the top-level "logic", read again for each
                            // entry. Unlike groups, they do not reset records from mainRecords
                            // first, so they run against the current records.
                            bool isAndOperator = gridFilterDetails["logic"].ToString() == "and" ? true : false;

                            string field = jsonData["field"].ToString();
                            string operatorValue = jsonData["value"].ToString();

                            // The same pass-through rule for this field applies as in groups.
                            if (field != "travelDistanceInfoLabel")
                            {
                                // Operator handling from here on repeats the group branch
                                // condition for condition. Both copies must be edited together to
                                // keep single conditions and grouped conditions behaving the same.
                                if (jsonData["operator"].ToString() == "startswith")
                                {
                                    try
                                    {
                                        // Lookup display Name first; the cast failure for other
                                        // types is caught and the text comparison is used instead.
                                        matchingRecords = records.Where(e => e.Attributes.Contains(field) && ((EntityReference)e.Attributes[field]).Name.ToLower().StartsWith(operatorValue.ToLower())).ToList();
                                    }
                                    catch (Exception)
                                    {
                                        matchingRecords = records.Where(e => e.Attributes.Contains(field) && e.Attributes[field].ToString().ToLower().StartsWith(operatorValue.ToLower())).ToList();
                                    }
                                }
                                else if (jsonData["operator"].ToString() == "endswith")
                                {
                                    try
                                    {
                                        matchingRecords = records.Where(e => e.Attributes.Contains(field) && ((EntityReference)e.Attributes[field]).Name.ToLower().EndsWith(operatorValue.ToLower())).ToList();
                                    }
                                    catch (Exception)
                                    {
                                        matchingRecords = records.Where(e => e.Attributes.Contains(field) && e.Attributes[field].ToString().ToLower().EndsWith(operatorValue.ToLower())).ToList();
                                    }
                                }
                                else if (jsonData["operator"].ToString() == "contains")
                                {
                                    try
                                    {
                                        matchingRecords = records.Where(e => e.Attributes.Contains(field) && ((EntityReference)e.Attributes[field]).Name.ToLower().Contains(operatorValue.ToLower())).ToList();
                                    }
                                    catch (Exception)
                                    {
                                        matchingRecords = records.Where(e => e.Attributes.Contains(field) && e.Attributes[field].ToString().ToLower().Contains(operatorValue.ToLower())).ToList();
                                    }
                                }
                                else if (jsonData["operator"].ToString() == "doesnotcontain")
                                {
                                    try
                                    {
                                        // As in groups, doesnotcontain is the only text operator
                                        // that keeps records lacking the field.
                                        matchingRecords = records.Where(e => e.Attributes.Contains(field) == false || ((EntityReference)e.Attributes[field]).Name.ToLower().Contains(operatorValue.ToLower()) == false).ToList();
                                    }
                                    catch (Exception)
                                    {
                                        matchingRecords = records.Where(e => e.Attributes.Contains(field) == false || e.Attributes[field].ToString().ToLower().Contains(operatorValue.ToLower()) == false).ToList();
                                    }
                                }
                                else if (jsonData["operator"].ToString() == "eq")
                                {
                                    if (records.Any(e => e.Attributes.Contains(field) && field == "statecode"))
                                    {
                                        // For statecode, every record is compared by
                                        // OptionSetValue number and must carry that field.
                                        matchingRecords = records.Where(e => ((OptionSetValue)e.Attributes[field]).Value.ToString() == operatorValue).ToList();
                                    }
                                    else if (records.Any(e => e.Attributes.Contains(field) && e.Attributes[field] is EntityReference && ((EntityReference)e.Attributes[field]).Id.ToString() == operatorValue) || records.Any(e => e.Attributes.Contains(field) && e.Attributes[field] is Guid && e.Attributes[field].ToString() == operatorValue))
                                    {
                                        // Id comparison is chosen only when some record's lookup
                                        // Id or Guid text equals the filter value exactly.
                                        matchingRecords = records.Where(e => e.Attributes.Contains(field) && (e.Attributes[field] is EntityReference ? ((EntityReference)e.Attributes[field]).Id.ToString() : Convert.ToString(e.Attributes[field])) == operatorValue).ToList();
                                    }
                                    else if (records.Any(e => e.Attributes.Contains(field) && e.Attributes[field] is EntityReference))
                                    {
                                        // Otherwise a lookup field is matched by display name,
                                        // ignoring case.
                                        matchingRecords = records.Where(e => e.Attributes.Contains(field) && ((EntityReference)e.Attributes[field]).Name.ToLower() == operatorValue.ToLower()).ToList();
                                    }
                                    else
                                    {
                                        try
                                        {
                                            matchingRecords = records.Where(e => e.Attributes.Contains(field) && ((EntityReference)e.Attributes[field]).Name.ToLower() == operatorValue.ToLower()).ToList();
                                        }
                                        catch (Exception)
                                        {
                                            matchingRecords = records.Where(e => e.Attributes.Contains(field) && e.Attributes[field].ToString().ToLower() == operatorValue.ToLower()).ToList();
                                        }
                                    }
                                }
                                else if (jsonData["operator"].ToString() == "neq")
                                {
                                    if (records.Any(e => e.Attributes.Contains(field) && field == "statecode"))
                                    {
                                        matchingRecords = records.Where(e => ((OptionSetValue)e.Attributes[field]).Value.ToString() != operatorValue).ToList();
                                    }
                                    else if (records.Any(e => e.Attributes.Contains(field) && e.Attributes[field] is EntityReference && ((EntityReference)e.Attributes[field]).Id.ToString() == operatorValue) || records.Any(e => e.Attributes.Contains(field) && e.Attributes[field] is Guid && e.Attributes[field].ToString() == operatorValue))
                                    {
                                        // Inequality by Id keeps records without the field as well
                                        // as records pointing elsewhere.
                                        matchingRecords = records.Where(e => e.Attributes.Contains(field) == false || (e.Attributes[field] is EntityReference ? ((EntityReference)e.Attributes[field]).Id.ToString() : Convert.ToString(e.Attributes[field])) != operatorValue).ToList();
                                    }
                                    else if (records.Any(e => e.Attributes.Contains(field) && e.Attributes[field] is EntityReference))
                                    {
                                        matchingRecords = records.Where(e => e.Attributes.Contains(field) == false || ((EntityReference)e.Attributes[field]).Name.ToLower() != operatorValue.ToLower()).ToList();
                                    }
                                    else
                                    {
                                        try
                                        {
                                            matchingRecords = records.Where(e => e.Attributes.Contains(field) == false || ((EntityReference)e.Attributes[field]).Name.ToLower() != operatorValue.ToLower()).ToList();
                                        }
                                        catch (Exception)
                                        {
                                            matchingRecords = records.Where(e => e.Attributes.Contains(field) == false || e.Attributes[field].ToString().ToLower() != operatorValue.ToLower()).ToList();
                                        }
                                    }
                                }
                                else if (jsonData["operator"].ToString() == "gt")
                                {
                                    if (records.Any(e => e.Attributes.Contains(field)))
                                    {
                                        // CompareFieldValue decides ordering whenever any record
                                        // carries the field. Conversion failures are not caught
                                        // here.
                                        matchingRecords = records.Where(e => e.Attributes.Contains(field) && CompareFieldValue(e.Attributes[field], operatorValue) > 0).ToList();
                                    }
                                    else
                                    {
                                        try
                                        {
                                            matchingRecords = records.Where(e => ((EntityReference)e.Attributes[field]).Name.ToLower().Contains("")).ToList();
                                        }
                                        catch (Exception)
                                        {
                                            matchingRecords = records.Where(e => e.Attributes.Contains(field) && e.Attributes[field] != null && Convert.ToDateTime(e.Attributes[field]) > DateTime.Parse(operatorValue).ToLocalTime()).ToList();
                                        }
                                    }
                                }
                                else if (jsonData["operator"].ToString() == "gte") // records where (s) greater than or equal (>=) them (number) 
                                {
                                    if (records.Any(e => e.Attributes.Contains(field)))
                                    {
                                        // Values equal to the bound are kept, e.g. a DateTime
                                        // equal to the parsed local time compares to 0.
                                        matchingRecords = records.Where(e => e.Attributes.Contains(field) && CompareFieldValue(e.Attributes[field], operatorValue) >= 0).ToList();
                                    }
                                    else
                                    {
                                        try
                                        {
                                            matchingRecords = records.Where(e => ((EntityReference)e.Attributes[field]).Name.ToLower().Contains("")).ToList();
                                        }
                                        catch (Exception)
                                        {
                                            matchingRecords = records.Where(e => e.Attributes.Contains(field) && e.Attributes[field] != null && Convert.ToDateTime(e.Attributes[field]) >= DateTime.Parse(operatorValue).ToLocalTime()).ToList();
                                        }
                                    }
                                }
                                else if (jsonData["operator"].ToString() == "lt")
                                {
                                    if (records.Any(e => e.Attributes.Contains(field)))
                                    {
                                        // Strictly smaller values only, using the sign from
                                        // CompareFieldValue.
                                        matchingRecords = records.Where(e => e.Attributes.Contains(field) && CompareFieldValue(e.Attributes[field], operatorValue) < 0).ToList();
                                    }
                                    else
                                    {
                                        try
                                        {
                                            List<Entity> LookupMatchingRecords = records.Where(e => ((EntityReference)e.Attributes[field]).Name.ToLower().Contains("")).ToList();
                                            matchingRecords = records.Where(e => ((EntityReference)e.Attributes[field]).Name.ToLower().Contains("")).ToList();
                                            matchingRecords = matchingRecords.Concat(LookupMatchingRecords).ToList(); // merge date and lookup records
                                        }
                                        catch (Exception)
                                        {
                                            List<Entity> dateMatchingRecords = records.Where(e => e.Attributes.Contains(field) && e.Attributes[field] != null && Convert.ToDateTime(e.Attributes[field]) <= DateTime.Parse(operatorValue).ToLocalTime()).ToList();
                                            matchingRecords = records.Where(e => e.Attributes.Contains(field) && e.Attributes[field] != null && Convert.ToDateTime(e.Attributes[field]) < DateTime.Parse(operatorValue).ToLocalTime()).ToList();
                                            matchingRecords = matchingRecords.Concat(dateMatchingRecords).ToList();
                                        }
                                    }
                                }
                                else if (jsonData["operator"].ToString() == "lte")
                                {
                                    if (records.Any(e => e.Attributes.Contains(field)))
                                    {
                                        // Values up to and including the bound are kept.
                                        matchingRecords = records.Where(e => e.Attributes.Contains(field) && CompareFieldValue(e.Attributes[field], operatorValue) <= 0).ToList();
                                    }
                                    else
                                    {
                                        try
                                        {
                                            List<Entity> LookupMatchingRecords = records.Where(e => ((EntityReference)e.Attributes[field]).Name.ToLower().Contains("")).ToList();
                                            matchingRecords = records.Where(e => ((EntityReference)e.Attributes[field]).Name.ToLower().Contains("")).ToList();
                                            matchingRecords = matchingRecords.Concat(LookupMatchingRecords).ToList(); // merge date and lookup records
                                        }
                                        catch (Exception)
                                        {
                                            List<Entity> dateMatchingRecords = records.Where(e => e.Attributes.Contains(field) && e.Attributes[field] != null && Convert.ToDateTime(e.Attributes[field]) <= DateTime.Parse(operatorValue).ToLocalTime()).ToList();
                                            matchingRecords = records.Where(e => e.Attributes.Contains(field) && e.Attributes[field] != null && Convert.ToDateTime(e.Attributes[field]) < DateTime.Parse(operatorValue).ToLocalTime()).ToList();
                                            matchingRecords = matchingRecords.Concat(dateMatchingRecords).ToList();
                                        }
                                    }
                                }


                                // Accumulation follows the group rules: seed when empty, union
                                // through List.Contains, or narrow records when the top-level
                                // logic is "and".
                                if (mainRecords.Count == 0)
                                {
                                    mainRecords = matchingRecords;
                                }
                                if (!isAndOperator)
                                {
                                    if (mainRecords != matchingRecords)
                                    {
                                        foreach (Entity en in matchingRecords)
                                            if (!mainRecords.Contains(en)) mainRecords.Add(en);
                                    }
                                }
                                else
                                {
                                    // Narrowing carries across entries: later top-level conditions
                                    // and groups start from these matches.
                                    records = mainRecords = matchingRecords;
                                }
                            }
                            else
                            {
                                // A pass-through condition at top level likewise replaces the
                                // accumulated result with the current records.
                                mainRecords = records;
                            }
                        }
                    }
                    // The accumulated result replaces records even when empty. A grid payload
                    // whose conditions matched nothing, or whose filters array is empty, therefore
                    // returns an empty list.
                    records = mainRecords;
                }
            }
            catch (Exception)
            {
                // Rethrows preserving the original stack trace; the block adds no handling of its
                // own.
                throw;
            }

            // Either the category-filtered list, or the grid result when gridFilterDetails was
            // given.
            return records;
        }

        /// <summary>
        /// Returns the sign of the record value against the filter text in the usual CompareTo
        /// sense. The type of the record value decides the comparison, so the same text "100"
        /// compares numerically against Money and decimals but is parsed as a date against DateTime
        /// values.
        /// </summary>
        private static int CompareFieldValue(object value, string operatorValue)
        {
            // The filter text is parsed in the current culture and passed through ToLocalTime,
            // which treats an unspecified-kind result as UTC. DateTime.CompareTo ignores Kind and
            // compares ticks.
            if (value is DateTime)
                return ((DateTime)value).CompareTo(DateTime.Parse(operatorValue).ToLocalTime());
            // Money compares its decimal Value: Money 250 against "100" gives a positive result,
            // so it passes gt and gte.
            if (value is Money)
                return ((Money)value).Value.CompareTo(Convert.ToDecimal(operatorValue));
            // Other values go through Convert.ToDecimal. Ints, doubles and numeric strings work, a
            // null value converts to 0, and non-numeric text or non-convertible types throw.
            return Convert.ToDecimal(value).CompareTo(Convert.ToDecimal(operatorValue));
        }
    }
}
