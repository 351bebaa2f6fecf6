/*
 * Publish and subscribe contract for IApplicationEvent messages, with handlers added and removed
 * per message type.
 */
using System;

namespace DraraRia.Events
{
    public interface IEventAggregator
    {
        void Publish<T>(T message) where T : IApplicationEvent;
        void Subscribe<T>(Action<T> action) where T : IApplicationEvent;
        void Unsubscribe<T>(Action<T> action) where T : IApplicationEvent;
    }
}
