/*
 * Stores arbitrary values by string key for one lifetime scope, as a thin wrapper over a
 * dictionary.
 */
namespace Oblatix.CyveTor.Server.Web
{
	public class RequestSate : IRequestSate
	{
		private readonly IDictionary<string, object?> _state = new Dictionary<string, object?>();

        public object? this[string key]
		{
			get
			{
				// A missing key reads as null rather than throwing, so a stored null and an absent
				// key look the same here.
				_state.TryGetValue(key, out var val);
				return val;
			}
			set
			{
				// Assigning to an existing key overwrites it.
				_state[key] = value;
			}
		}

		public bool ContainsKey(string key)
		{
			return _state.ContainsKey(key);
		}

		public void Remove(string key)
		{
			_state.Remove(key);
		}

		public IEnumerable<string> Keys => _state.Keys;

		public IEnumerator<KeyValuePair<string, object?>> GetEnumerator()
		{
			return _state.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
