// The namespaces the tool's files reach without naming them: the connection settings of the TerritoryDistribution
// service (ConfigurationDetails), the territory model of AssignTerritory (Location, Territory, Owner) and the Bing
// Geocode Dataflow client (BatchGeocode). Label is the form's, not the SDK's.
global using AssignTerritoryWorkflow;
global using BatchProcessingToolVS15;
global using Solralia.Drasavan.Clustering;
global using Label = System.Windows.Forms.Label;
