namespace LateJoin.Core;

/// <summary>Where a late joiner appears ([Spawn] SpawnLocation).</summary>
internal enum SpawnLocation
{
    Truck,
    NearHost,
}

/// <summary>What happens to a joiner stuck past its timeout ([Advanced] TimeoutAction).</summary>
internal enum TimeoutAction
{
    Exclude,
    Kick,
}
