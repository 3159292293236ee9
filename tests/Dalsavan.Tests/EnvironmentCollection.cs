using Xunit;

namespace Dalsavan.Tests;

/// <summary>
/// Tests that set process-wide environment variables (DALSAVAN_DATA_DIR, host settings, PATH) run
/// in this one collection, never in parallel with each other.
/// </summary>
[CollectionDefinition("Environment", DisableParallelization = true)]
public sealed class EnvironmentCollection;
