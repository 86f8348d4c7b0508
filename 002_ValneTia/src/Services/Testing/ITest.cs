using System.Threading.Tasks;

namespace ValneTia.Services.Testing;

/// <summary>
/// A single self-test.
/// </summary>
public interface ITest
{
    /// <summary>Identifier of the test.</summary>
    string Name { get; }

    /// <summary>Human-readable label shown in result lists.</summary>
    string DisplayName { get; }

    /// <summary>What the test does and what the expected outcome is.</summary>
    string Description { get; }

    /// <summary>Filter labels.</summary>
    string[] Tags { get; }

    /// <summary>
    /// A test reports failure by throwing or through the context.
    /// </summary>
    Task RunAsync(TestContext ctx);
}
