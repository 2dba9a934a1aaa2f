/*
 * Declares the three states a spider can hold, as an internal enum.
 */
namespace MCPSpider
{
    /// <summary>
    /// Sleep, Wait and Busy take the values 0, 1 and 2, so default(SpiderState) is Sleep.
    /// </summary>
    internal enum SpiderState { Sleep, Wait, Busy }
}
