/*
 * Help article metadata, with a combined search string built from the title, the category and the
 * important notes.
 */
using System.Collections.Generic;
using System.Linq;

namespace NorvaFen.Models
{
    public sealed class HelpTopic
    {
        public string Id { get; set; }
        public string Category { get; set; }
        public string Title { get; set; }
        public List<string> Important { get; set; } = new List<string>();
        /// <summary>
        /// Joins the title, the category and each important note with spaces. A null note list is
        /// treated as empty, and string.Join turns a null title or category into an empty string.
        /// </summary>
        public string SearchText => string.Join(" ", new[] { Title, Category }.Concat(Important ?? new List<string>()));
    }
}
