// Namespaces the pieces import with a using line but that hold none of the types they use; declared here, empty,
// so those using lines stand.
namespace RevitAIPlugin.Services { }
namespace RevitAIPlugin.Models { }
namespace RevitAIPlugin.Strategies { }
namespace RevitAIPlugin.Shared.Panels { }
