using Xunit;

// SDL, OpenGL and the engine's singletons are process-wide: test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
