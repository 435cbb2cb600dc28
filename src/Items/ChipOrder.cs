namespace TheDrill.Items;

/// <summary>The crew's one data chip: still on the hull note, ordered and in flight, or delivered.</summary>
public enum ChipOrder
{
    Available,
    Queued,
    Delivered,
}
