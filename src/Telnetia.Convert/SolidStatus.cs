namespace Telnetia.Convert
{
    /// <summary>
    /// Per-solid conversion status.
    /// </summary>
    public enum SolidStatus
    {
        /// <summary>
        /// The explicit numbers keep each status's value fixed even if the members are reordered.
        /// </summary>
        Ok = 0,
        Partial = 1,
        Empty = 2,
        Failed = 3
    }
}
