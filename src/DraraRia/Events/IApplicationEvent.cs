namespace DraraRia.Events
{
    /// <summary>
    /// Marks a message that the EventAggregator can publish.
    /// </summary>
    public interface IApplicationEvent
    {
    }
}
