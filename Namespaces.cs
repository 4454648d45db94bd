// Namespaces the sources import that hold nothing they use; declared empty so those using lines stand.
namespace RevitAIPlugin.Services { }
namespace RevitAIPlugin.Services.Extraction { }
namespace RevitAIPlugin.Services.Planning { }
namespace RevitAIPlugin.Models { }
namespace RevitAIPlugin.Strategies { }
namespace RevitAIPlugin.Shared.Panels { }
namespace RevitAIPlugin.GeometryNormalization { }
namespace RevitAIPlugin.ExteriorDimensions { }
namespace RevitAIPlugin.Infrastructure { }
namespace RevitAIPlugin.UI.WPF { }
namespace RevitAIPlugin.Core { }
namespace RevitAIPlugin.ExteriorFaçade { }
