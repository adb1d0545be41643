// Namespaces that 006's files name in using directives and that hold nothing the files use.
namespace Microsoft.Xrm.Sdk.Xml { }
namespace Solralia.Drasavan.API.BingmapAPI { }
namespace Solralia.Drasavan.API.MapLogicSale { }
namespace Solralia.Drasavan.API.AutoSchedulerNamespace { }
