namespace SyleMex_webservice.Missions {
    /// <summary>
    /// One Monaco-shaped completion item produced for the script editor.
    /// Property names match what Monaco's CompletionItem expects when serialized.
    /// </summary>
    public class CompletionItemDto {
        /// <summary>
        /// Filled from Roslyn's DisplayText, which is also the name BuildInsertText matches against
        /// the method-name part.
        /// </summary>
        public string Label {
            get; set;
        }
        /// <summary>
        /// First line of the Roslyn description, falling back to the item's InlineDescription; null
        /// when neither has text.
        /// </summary>
        public string Detail {
            get; set;
        }

        /// <summary>Plain-text documentation.</summary>
        public string Documentation {
            get; set;
        }

        /// <summary>One of: method, property, constant, class, interface, enum, namespace, keyword, variable, text.</summary>
        public string Kind {
            get; set;
        }

        /// <summary>
        /// Snippet-style text inserted by Monaco on accept. For methods this
        /// holds placeholders for the parameter list; for other items it just
        /// echoes the label.
        /// </summary>
        public string InsertText {
            get; set;
        }

        /// <summary>Roslyn's own SortText, forwarded verbatim so Monaco can rank matches identically.</summary>
        public string SortText {
            get; set;
        }

        /// <summary>Roslyn's FilterText — case-insensitive prefix match target.</summary>
        public string FilterText {
            get; set;
        }
    }
}
