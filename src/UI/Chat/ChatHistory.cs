/*
 * Keeps the newest chat messages in arrival order and drops the oldest once the capacity is
 * exceeded. Add appends first, then trims from the front, raising MessageEvicted for each dropped
 * message before MessageAdded for the new one.
 */
using System;
using System.Collections.Generic;

namespace ButlersMansion.UI.Chat;

/// <summary>
/// Bounded chat history retained independently of the chat window lifecycle.
/// </summary>
public sealed class ChatHistory
{
    public const int DefaultCapacity = 200;

    private readonly int _capacity;
    private readonly LinkedList<ChatMessage> _messages = new();

    public ChatHistory(int capacity = DefaultCapacity)
    {
        if (capacity <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity));
        }
        _capacity = capacity;
    }

    public int Count => _messages.Count;
    public IEnumerable<ChatMessage> Messages => _messages;
    public event Action<ChatMessage>? MessageAdded;
    public event Action<ChatMessage>? MessageEvicted;

    public void Add(ChatMessage message)
    {
        _messages.AddLast(message);
        // With the default capacity of 200, the 201st Add removes exactly one message, the oldest,
        // before MessageAdded fires.
        while (_messages.Count > _capacity)
        {
            var evicted = _messages.First!.Value;
            _messages.RemoveFirst();
            MessageEvicted?.Invoke(evicted);
        }
        MessageAdded?.Invoke(message);
    }

    public void Clear()
    {
        _messages.Clear();
    }
}
