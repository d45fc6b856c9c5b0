using System.Collections.Generic;

namespace ElveZo
{
    /// <summary>
    /// The suggestions an AutoCompleteManager shows under its text box. GetItems runs on a worker
    /// thread when the manager is asynchronous; theSaurus carries the thesaurus expansion of the
    /// text (empty when there is none). A null result means no suggestions.
    /// </summary>
    public interface IAutoCompleteDataProvider
    {
        IEnumerable<string> GetItems(string textPattern, out List<string> theSaurus);
    }
}
