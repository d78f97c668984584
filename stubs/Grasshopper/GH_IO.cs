// Plain stand-in for GH_IO (the host editor's document serialization): one in-memory chunk of
// named values that can be written and read back.
using System.Collections.Generic;

namespace GH_IO.Serialization
{
    public interface GH_IWriter
    {
        void SetBoolean(string itemName, bool itemValue);
        void SetInt32(string itemName, int itemValue);
        void SetDouble(string itemName, double itemValue);
    }

    public interface GH_IReader
    {
        bool ItemExists(string itemName);
        bool GetBoolean(string itemName);
        int GetInt32(string itemName);
        double GetDouble(string itemName);
    }

    public sealed class GH_Chunk : GH_IWriter, GH_IReader
    {
        private readonly Dictionary<string, object> _items = new();

        public int ItemCount => _items.Count;

        public void SetBoolean(string itemName, bool itemValue) => _items[itemName] = itemValue;
        public void SetInt32(string itemName, int itemValue) => _items[itemName] = itemValue;
        public void SetDouble(string itemName, double itemValue) => _items[itemName] = itemValue;

        public bool ItemExists(string itemName) => _items.ContainsKey(itemName);
        public bool GetBoolean(string itemName) => (bool)Get(itemName);
        public int GetInt32(string itemName) => (int)Get(itemName);
        public double GetDouble(string itemName) => (double)Get(itemName);

        private object Get(string itemName) =>
            _items.TryGetValue(itemName, out var value) ? value : throw new KeyNotFoundException("No item named " + itemName);
    }
}
