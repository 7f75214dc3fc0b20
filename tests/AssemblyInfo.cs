// The stand-in world is static (one scene, one player, one plugin), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
