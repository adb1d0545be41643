/*
 * Builds FetchXML queries that add outer joins to contact, account or another entity onto a saved
 * view or a bare entity. It also maps region-type words to fixed type codes and collects record
 * addresses through an entity map to request driving directions from a BingmapHandler. It wraps
 * that handler's timezone lookup and checks the parameters needed for resource availability. The
 * methods do not call one another. The only class state they touch is _crmHandler, which supplies
 * the entity map, and each method depends only on its arguments otherwise.
 */
using System;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System.Runtime;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Xml;
using System.Collections.Generic;
using System.ServiceModel.Description;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Client;
using System.Security;
using Microsoft.Xrm.Sdk.WebServiceClient;
using System.Xml.Serialization;
using System.ComponentModel.Design;
using Microsoft.Xrm.Sdk.Discovery;





namespace Solralia.Drasavan.API
{
	public partial class APIhandler : IPlugin
	{
		#region "PCA"
		/// <summary>
		/// Returns a complete fetch string with contact and account outer joins on linkTo, each
		/// carrying the entityMapFields attributes. Any exception, including a bad view, becomes an
		/// InvalidPluginExecutionException carrying only the original message.
		/// </summary>
		private string GetFetchXMLForCustomer(string viewFetchXml, string entityName, bool isViewSelected,
			Dictionary<int, string> entityMapFields, string linkTo, string titleField, ref ITracingService tracing, Dictionary<int, string> entityCatFields)
		{
			var fetchXml = string.Empty;
			string newFetchXml = string.Empty;
			string linkEntity = string.Empty;
			XElement entityElement = null;
			try
			{
				// With a view, only its inner entity element is kept, and the root's own
				// attributes are dropped when the fetch wrapper is rebuilt below. If the view has
				// no entity child, entityElement stays null and the next step throws.
				if (isViewSelected)
				{
					XElement root = XElement.Parse(viewFetchXml);
					entityElement = root.Element("entity");
				}
				else
				{
					entityElement = new XElement("entity", new XAttribute("name", entityName));
				}

				// AddFirst puts the title attribute at the start, and the category attributes
				// added next go in front of it. For example, title "name" with categories
				// {0:"a",1:"b"} gives a, b, name, followed by the view's own children.
				entityElement.AddFirst(new XElement("attribute", new XAttribute("name", titleField)));
				int corentityCatFieldsCount = entityCatFields.Count;
				if (corentityCatFieldsCount > 0)
				{
					XElement[] multiattributes = new XElement[corentityCatFieldsCount];
					// entityCatFields is read by index, so its keys must run from 0 to Count-1.
					// Any gap makes the indexer throw, and that failure is rethrown from the
					// catch.
					for (int m = 0; m < entityCatFields.Count; m++)
					{
						multiattributes[m] = new XElement("attribute", new XAttribute("name", entityCatFields[m]));
					}
					entityElement.AddFirst(multiattributes);
				}

				XElement contactLinkEntity = new XElement("link-entity", new XAttribute("name", "contact"),
		  new XAttribute("to", linkTo),
		  new XAttribute("from", "contactid"),
		  new XAttribute("link-type", "outer"),
		  new XAttribute("alias", "drasavancont")
		);

				// Removes the first existing contact join with to="customerid" and alias
				// drasavancont. Without this, a view that already holds that join would get a
				// second one with the same alias when contactLinkEntity is added.
				XElement contactlinkEntityToDelete = entityElement.Descendants("link-entity").FirstOrDefault(el => el.Attribute("to") != null
					&& el.Attribute("to").Value == "customerid" &&
					el.Attribute("alias").Value == "drasavancont"
					&& el.Attribute("name").Value == "contact");
				if (contactlinkEntityToDelete != null)
				{
					var contactElements = contactlinkEntityToDelete.Elements();
					contactlinkEntityToDelete.Remove();
				}

				XElement accountLinkEntity = new XElement("link-entity", new XAttribute("name", "account"),
		 new XAttribute("to", linkTo),
		 new XAttribute("from", "accountid"),
		 new XAttribute("link-type", "outer"),
		 new XAttribute("alias", "drasavanacc")
		);

				// Removes an existing account join with alias drasavanacc in the same way, for the
				// same reason.
				XElement accountlinkEntityToDelete = entityElement.Descendants("link-entity").FirstOrDefault(el => el.Attribute("to") != null
					&& el.Attribute("to").Value == "customerid" &&
					el.Attribute("alias").Value == "drasavanacc" &&
					el.Attribute("name").Value == "account");
				if (accountlinkEntityToDelete != null)
				{
					var accElements = accountlinkEntityToDelete.Elements();
					accountlinkEntityToDelete.Remove();
				}

				int corentityMapFieldsCount = entityMapFields.Count;
				XElement[] attributeEls = new XElement[corentityMapFieldsCount];
				for (int i = 0; i < entityMapFields.Count; i++)
				{
					attributeEls[i] = new XElement("attribute", new XAttribute("name", entityMapFields[i]));
				}
				// The same attribute elements go to both joins. The first AddFirst parents them,
				// so LINQ to XML clones them for the second parent, and each join gets its own
				// copies.
				contactLinkEntity.AddFirst(attributeEls);
				accountLinkEntity.AddFirst(attributeEls);

				var linkEntityEl = entityElement.Element("link-entity");
				if (linkEntityEl != null)
				{
					linkEntity = linkEntityEl.ToString();
				}

				// The new joins are appended after any links left in the view, so a view's other
				// joins are kept.
				entityElement.Add(contactLinkEntity);
				entityElement.Add(accountLinkEntity);

				fetchXml = entityElement.ToString();

				// The entity is wrapped in a fresh fetch root with distinct="true", so rows
				// repeated by the outer joins are collapsed.
				newFetchXml =
						"<fetch version=\"1.0\" output-format=\"xml-platform\" mapping=\"logical\" distinct=\"true\">" +
						fetchXml +
						"</fetch>";
			}
			catch (Exception ex)
			{
				throw new InvalidPluginExecutionException(ex.Message);
			}

			return newFetchXml;
		}

		/// <summary>
		/// Works like GetFetchXMLForCustomer but adds a single outer join with alias "map". The
		/// joined entity depends on linkEntityName, and no existing join is removed first.
		/// </summary>
		private string GetFetchXMLForOtherLinkEntity(string viewFetchXml, string entityName, bool isViewSelected,
			Dictionary<int, string> entityMapFields, string linkTo, string linkEntityName, string titleField,
			ref ITracingService tracing, Dictionary<int, string> entityCatFields)
		{
			var fetchXml = string.Empty;
			string newFetchXml = string.Empty;
			string linkEntity = string.Empty;
			XElement entityElement = null;
			XElement linkElement = null;
			try
			{
				if (isViewSelected)
				{
					XElement root = XElement.Parse(viewFetchXml);
					entityElement = root.Element("entity");
				}
				else
				{
					entityElement = new XElement("entity", new XAttribute("name", entityName));
				}

				entityElement.AddFirst(new XElement("attribute", new XAttribute("name", titleField)));

				int corentityCatFieldsCount = entityCatFields.Count;
				if (corentityCatFieldsCount > 0)
				{
					XElement[] multiattributes = new XElement[corentityCatFieldsCount];
					for (int m = 0; m < entityCatFields.Count; m++)
					{
						multiattributes[m] = new XElement("attribute", new XAttribute("name", entityCatFields[m]));
					}
					entityElement.AddFirst(multiattributes);
				}

				// The pipe values pick one side of a customer-type lookup. "account|contact" joins
				// account on accountid, and "contact|account" joins contact on contactid.
				if (linkEntityName == "account|contact")
				{
					linkElement = new XElement("link-entity", new XAttribute("name", "account"),
						new XAttribute("to", linkTo),
						new XAttribute("from", "accountid"),
						new XAttribute("link-type", "outer"),
						new XAttribute("alias", "map")
					);
				}
				else if (linkEntityName == "contact|account")
				{
					linkElement = new XElement("link-entity", new XAttribute("name", "contact"),
						new XAttribute("to", linkTo),
						new XAttribute("from", "contactid"),
						new XAttribute("link-type", "outer"),
						new XAttribute("alias", "map")
					);
				}
				else
				{
					// Any other name is used directly, with the key column taken as the name plus
					// "id". For example, "territory" joins on "territoryid".
					linkElement = new XElement("link-entity", new XAttribute("name", linkEntityName),
						new XAttribute("to", linkTo),
						new XAttribute("from", linkEntityName + "id"),
						new XAttribute("link-type", "outer"),
						new XAttribute("alias", "map")
					);
				}
				int corentityMapFieldsCount = entityMapFields.Count;
				XElement[] attributeEls = new XElement[corentityMapFieldsCount];
				// entityMapFields must also be keyed 0 to Count-1. With zero entries the join
				// carries no attributes but is still added.
				for (int i = 0; i < entityMapFields.Count; i++)
				{
					attributeEls[i] = new XElement("attribute", new XAttribute("name", entityMapFields[i]));
				}
				linkElement.AddFirst(attributeEls);

				var linkEntityEl = entityElement.Element("link-entity");
				if (linkEntityEl != null)
				{
					linkEntity = linkEntityEl.ToString();
				}

				entityElement.Add(linkElement);

				fetchXml = entityElement.ToString();

				newFetchXml =
						"<fetch version=\"1.0\" output-format=\"xml-platform\" mapping=\"logical\" distinct=\"true\">" +
						fetchXml +
						"</fetch>";
			}
			catch (Exception ex)
			{
				throw new InvalidPluginExecutionException(ex.Message);
			}

			return newFetchXml;
		}

		/// <summary>
		/// Converts a region word to a type code without regard to case. For example, "Postal Code
		/// Area" becomes "postal code area" and returns "Postcode4". Unrecognized words return an
		/// empty string.
		/// </summary>
		private string GetRegionType(string regionType)
		{
			var methodName = "getCordinates";
			string returnValue = "";
			try
			{
				// A null regionType throws here, and the error is rethrown with the
				// "getCordinates" prefix.
				switch (regionType.ToLower())
				{
					case "country":
						returnValue = "CountryRegion";
						break;

					case "state":
						returnValue = "AdminDivision1";
						break;

					case "county":
						returnValue = "AdminDivision2";
						break;

					case "city":
						returnValue = "PopulatedPlace";
						break;

					case "postalcode":
					case "postalcode1":
					case "postal code":
						returnValue = "Postcode1";
						break;

					case "postalcode2":
					case "postal code sector":
						returnValue = "Postcode2";
						break;

					case "postalcode3":
					case "postal code(outward code)":
						returnValue = "Postcode3";
						break;

					case "postalcode4":
					case "postal code area":
						returnValue = "Postcode4";
						break;

				}
			}
			catch (Exception ex)
			{
				throw new InvalidPluginExecutionException(methodName + @" " + ex.Message);
			}
			return returnValue;
		}
		#endregion

		#region "Plot Driving Instruction"
		/// <summary>
		/// Reports problems through responseMessage and returns an empty string instead of
		/// throwing. Callers must check responseMessage, because even unexpected exceptions end up
		/// there.
		/// </summary>
		private string GetDirectionInstruction(Dictionary<string, object> parameterColl, string bingMapKey, ref string responseMessage, IOrganizationService service,
			ITracingService tracing, BingmapHandler bingMapHandler)
		{
			string responseData = string.Empty;
			Entity entityMap = null;
			string address = string.Empty;
			List<string> listAddress = new List<string>();
			string distanceUnit = string.Empty;
			string travelMode = string.Empty;
			string optimizationMethod = string.Empty;

			EntityCollection recColl = null;
			try
			{
				if (parameterColl.ContainsKey("addresses"))
				{
					recColl = (EntityCollection)parameterColl["addresses"];
				}

				if (recColl != null && recColl.Entities.Count > 0)
				{
					// A collection holding 25 or more records is refused before any lookup, so at
					// most 24 records are sent as waypoints.
					if (recColl.Entities.Count >= 25)
					{
						responseMessage = "Maximum 25 waypoints are supported for the route.";
						return responseData;
					}
					#region retrieve entity map

					// The entity map comes from the first record's logical name only. Every record
					// is then read with that map's field names, so all records are expected to be
					// of one entity type.
					entityMap = _crmHandler.RetrieveEntityMap(recColl.Entities[0].LogicalName, service);

					#endregion
					if (entityMap != null)
					{
						#region retrieve records
						// Mapped parts are joined in a fixed order: line1, line2, line3, county,
						// city, state, country, zipcode. Each part is followed by a space, even
						// when the record lacks the value. Only the ends are trimmed, so runs of
						// spaces between present parts remain. A mapped value that is not a string
						// fails the cast and is reported through the catch.
						foreach (Entity clientDataRecord in recColl.Entities)
						{
							string addressString = string.Empty;

							if (entityMap.Attributes.Contains("lorleza_address_line1"))
							{
								addressString = addressString + (clientDataRecord.Attributes.Contains(entityMap["lorleza_address_line1"].ToString()) ? (string)clientDataRecord.Attributes[entityMap["lorleza_address_line1"].ToString()] : "") + " ";
							}
							if (entityMap.Attributes.Contains("lorleza_address_line2"))
							{
								addressString = addressString + (clientDataRecord.Attributes.Contains(entityMap["lorleza_address_line2"].ToString()) ? (string)clientDataRecord.Attributes[entityMap["lorleza_address_line2"].ToString()] : "") + " ";
							}
							if (entityMap.Attributes.Contains("lorleza_address_line3"))
							{
								addressString = addressString + (clientDataRecord.Attributes.Contains(entityMap["lorleza_address_line3"].ToString()) ? (string)clientDataRecord.Attributes[entityMap["lorleza_address_line3"].ToString()] : "") + " ";
							}

							if (entityMap.Attributes.Contains("lorleza_county"))
							{
								addressString = addressString + (clientDataRecord.Attributes.Contains(entityMap["lorleza_county"].ToString()) ? (string)clientDataRecord.Attributes[entityMap["lorleza_county"].ToString()] : "") + " ";
							}
							if (entityMap.Attributes.Contains("lorleza_city"))
							{
								addressString = addressString + (clientDataRecord.Attributes.Contains(entityMap["lorleza_city"].ToString()) ? (string)clientDataRecord.Attributes[entityMap["lorleza_city"].ToString()] : "") + " ";
							}
							if (entityMap.Attributes.Contains("lorleza_state"))
							{
								addressString = addressString + (clientDataRecord.Attributes.Contains(entityMap["lorleza_state"].ToString()) ? (string)clientDataRecord.Attributes[entityMap["lorleza_state"].ToString()] : "") + " ";
							}
							if (entityMap.Attributes.Contains("lorleza_country"))
							{
								addressString = addressString + (clientDataRecord.Attributes.Contains(entityMap["lorleza_country"].ToString()) ? (string)clientDataRecord.Attributes[entityMap["lorleza_country"].ToString()] : "") + " ";
							}
							if (entityMap.Attributes.Contains("lorleza_zipcode"))
							{
								addressString = addressString + (clientDataRecord.Attributes.Contains(entityMap["lorleza_zipcode"].ToString()) ? (string)clientDataRecord.Attributes[entityMap["lorleza_zipcode"].ToString()] : "") + " ";
							}

							// Records whose mapped fields are all missing or blank are skipped.
							// The waypoint list can therefore be shorter than the record
							// collection.
							if (!string.IsNullOrEmpty(addressString.Trim()))
							{
								listAddress.Add(addressString.Trim());
							}
						}
						#endregion
					}
					else
					{
						// The message reads the "entity" parameter. If that key is absent, the
						// lookup throws and the catch reports that exception's message instead.
						responseMessage = "Entity Map not defined for '" + parameterColl["entity"].ToString() + "'. Please create an Entity Map for this entity.";
						return responseData;
					}
				}
				else
				{
					responseMessage = "Please provide addresses to get the direction.";
					return responseData;
				}

				#region other parameters
				// Missing optional parameters are passed on as empty strings, which leaves their
				// handling to GetDrivingInstructions.
				if (parameterColl.ContainsKey("distanceUnit"))
				{
					distanceUnit = parameterColl["distanceUnit"].ToString();
				}
				if (parameterColl.ContainsKey("travelMode"))
				{
					travelMode = parameterColl["travelMode"].ToString();
				}
				if (parameterColl.ContainsKey("optimizationMethod"))
				{
					optimizationMethod = parameterColl["optimizationMethod"].ToString();
				}

				#endregion

				// This branch is reached when records exist but none produced an address.
				if (listAddress.Count > 0)
				{
					responseData = bingMapHandler.GetDrivingInstructions(listAddress, distanceUnit, travelMode, optimizationMethod, bingMapKey, ref tracing);
				}
				else
				{
					responseMessage = "Address not provided for reocrds.";
				}
			}
			catch (Exception ex)
			{
				responseMessage = ex.Message;
			}
			return responseData;
		}
		#endregion

		#region "Timezone"
		/// <summary>
		/// Returns the handler's TimeZoneInfo unchanged. Failures are rethrown as a plain Exception
		/// with only the message, so the original exception type and stack are not kept.
		/// </summary>
		private TimeZoneInfo GetTimezone(string bingmapKey, string address, BingmapHandler bingMapHandler)
		{
			var responseData = string.Empty;
			TimeZoneInfo currentTimeZone = null;

			try
			{
				currentTimeZone = bingMapHandler.GetTimezone(bingmapKey, address);

			}
			catch (Exception ex)
			{
				throw new Exception(ex.Message);
			}

			return currentTimeZone;
		}
		#endregion

		#region "Resource availability"
		/// <summary>
		/// Checks seven required keys and collects every failure instead of stopping at the first.
		/// A value counts as missing if the key is absent, the value is null, or Convert.ToString
		/// gives "". Whitespace-only values pass.
		/// </summary>
		private bool PerformASValidation(Dictionary<string, object> parameterColl, ref string responseMessage)
		{
			bool returnValue = true;
			try
			{

				if (!parameterColl.ContainsKey("Records") ||
					(parameterColl.ContainsKey("Records") && (parameterColl["Records"] == null || Convert.ToString(parameterColl["Records"]) == "")))
				{
					responseMessage = "Provide records for scheduling";
					returnValue = false;
				}
				if (!parameterColl.ContainsKey("StartDate") ||
					(parameterColl.ContainsKey("StartDate") && (parameterColl["StartDate"] == null || Convert.ToString(parameterColl["StartDate"]) == "")))
				{
					// Messages are joined with a bare comma. For example, missing StartDate and
					// Period give "Please enter start date,Please enter period". Text already in
					// responseMessage on entry is kept in front of them.
					if ((!string.IsNullOrEmpty(responseMessage)))
					{
						responseMessage = responseMessage + ",";
					}

					responseMessage = responseMessage + "Please enter start date";
					returnValue = false;
				}

				if (!parameterColl.ContainsKey("StartLocation") ||
					(parameterColl.ContainsKey("StartLocation") && (parameterColl["StartLocation"] == null || Convert.ToString(parameterColl["StartLocation"]) == "")))
				{
					if ((!string.IsNullOrEmpty(responseMessage)))
					{
						responseMessage = responseMessage + ",";
					}

					responseMessage = responseMessage + "Please enter start location";
					returnValue = false;
				}
				if (!parameterColl.ContainsKey("Period") ||
					(parameterColl.ContainsKey("Period") && (parameterColl["Period"] == null || Convert.ToString(parameterColl["Period"]) == "")))
				{
					if ((!string.IsNullOrEmpty(responseMessage)))
					{
						responseMessage = responseMessage + ",";
					}

					responseMessage = responseMessage + "Please enter period";
					returnValue = false;
				}
				if (!parameterColl.ContainsKey("Duration") ||
					(parameterColl.ContainsKey("Duration") && (parameterColl["Duration"] == null || Convert.ToString(parameterColl["Duration"]) == "")))
				{
					if ((!string.IsNullOrEmpty(responseMessage)))
					{
						responseMessage = responseMessage + ",";
					}

					responseMessage = responseMessage + "Please enter duration";
					returnValue = false;
				}
				if (!parameterColl.ContainsKey("StartTime") ||
					(parameterColl.ContainsKey("StartTime") && (parameterColl["StartTime"] == null || Convert.ToString(parameterColl["StartTime"]) == "")))
				{
					if ((!string.IsNullOrEmpty(responseMessage)))
					{
						responseMessage = responseMessage + ",";
					}

					responseMessage = responseMessage + "Please enter start time";
					returnValue = false;
				}
				if (!parameterColl.ContainsKey("EndTime") ||
					(parameterColl.ContainsKey("EndTime") && (parameterColl["EndTime"] == null || Convert.ToString(parameterColl["EndTime"]) == "")))
				{
					if ((!string.IsNullOrEmpty(responseMessage)))
					{
						responseMessage = responseMessage + ",";
					}

					responseMessage = responseMessage + "Please enter end time";
					returnValue = false;
				}
			}
			catch (Exception ex)
			{
				throw new Exception(ex.Message);
			}
			// Returns true only if all seven checks passed. Any single failure sets the result to
			// false.
			return returnValue;
		}

		#endregion
	}
}
