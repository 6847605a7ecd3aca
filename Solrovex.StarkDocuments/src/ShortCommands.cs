/*
 * Holds a sorted, keyed list of ShortCommand entries, each a named command in a category with an
 * optional one-character shortcut key. A new instance is seeded with a built-in default set; after
 * deserialization the same set is applied again, adding defaults absent from the stored list and
 * refreshing the command text of stored ones. A space stands for no shortcut key, and the lookup
 * and assignment helpers treat it that way so that, when keys are set through them, one entry
 * holds a given key. Entries are ordered by their SortKey tuple through TupleComparer.
 */
using System.Collections.Generic;
using Solrovex.Kernel;
using Solrovex.Serialization;

namespace Solrovex.StarkDocuments
{
    /// <summary>
    /// Keyed by ShortCommand.SortKey through GetKey, with TupleComparer.Instance ordering the keys.
    /// </summary>
    public class ShortCommands : KernelSortedList<Tuple, ShortCommand>
    {
        /********************************************************************/

        public ShortCommands() : base(TupleComparer.Instance)
        {
        }

        /********************************************************************/

        public static ShortCommands GetInitializedInstance()
        {
            ShortCommands shortCommands = new ShortCommands();
            // Passing false adds the defaults with no update pass, since a fresh list has no
            // stored entries to refresh.
            shortCommands.AddDefaultOrUpdateExistingCommands(false);

            return shortCommands;
        }

        /********************************************************************/

        private void UpdateExistingCommand(ShortCommand shortCommand)
        {
            // The lookup uses the same key the list sorts by, so only a stored entry with the
            // default's key is touched.
            ShortCommand existingCommand = Find(GetKey(shortCommand));
            if(existingCommand == null)
            {
                return;
            }

            // A stored key is kept whatever it is; only an entry with no key takes the default's
            // key, and only while no entry holds it. Example: a stored Calculator with ' ' gets
            // 'C' when nothing holds 'C'; if another entry holds 'C', the default was already
            // built with ' ' and nothing changes.
            if(existingCommand.ShortcutKey == ' ' &&
                shortCommand.ShortcutKey != ' ' &&
                IsShortcutKeyUnused(shortCommand.ShortcutKey))
            {
                existingCommand.ShortcutKey = shortCommand.ShortcutKey;
            }

            // The command text always takes the default's value, so edits to a default entry's
            // command do not survive a load, while its shortcut key does.
            existingCommand.Command = shortCommand.Command;
        }

        /********************************************************************/

        private void AddDefaultOrUpdateExistingCommand(ShortCommand shortCommand, bool alsoUpdateExisting)
        {
            // The add runs first; the update follows only when alsoUpdateExisting is true, which
            // Deserialized passes and GetInitializedInstance does not.
            AddOnlyNew(shortCommand);

            if(alsoUpdateExisting)
            {
                UpdateExistingCommand(shortCommand);
            }
        }

        /********************************************************************/

        private void AddDefaultOrUpdateExistingCommands(bool alsoUpdateExisting)
        {
            // Defaults are built and applied one at a time, so a key taken by an earlier default
            // is already in the list when a later one asks GetShortcutKeyIfUnused for its key.
            ShortCommand shortCommand;
            
            /****************************************************************/
            // Category: Application

            shortCommand = new ShortCommand("Calculator", "Application", GetShortcutKeyIfUnused('C'),
                                                            false, "calc.exe");
            // Only the two Application entries request shortcut keys; GetShortcutKeyIfUnused gives
            // ' ' when 'C' or 'N' is already held, so the default then comes with no key.
            AddDefaultOrUpdateExistingCommand(shortCommand, alsoUpdateExisting);

            shortCommand = new ShortCommand("Notepad", "Application", GetShortcutKeyIfUnused('N'),
                                                            false, "notepad.exe");
            AddDefaultOrUpdateExistingCommand(shortCommand, alsoUpdateExisting);

            /****************************************************************/
            // Category: Art

            shortCommand = new ShortCommand("DeviantArt", "Art", ' ',
                                             false, "http://www.deviantart.com/browse/all/?q={UrlEscaped}");
            // This and the later defaults pass ' ' and so never take a key; their command strings
            // hold a {UrlEscaped} placeholder that this class does not expand.
            AddDefaultOrUpdateExistingCommand(shortCommand, alsoUpdateExisting);

            /****************************************************************/
            // Category: Dictionary

            shortCommand = new ShortCommand("Thesaurus", "Dictionary", ' ',
                                             false, "http://thesaurus.com/browse/{UrlEscaped}");
            AddDefaultOrUpdateExistingCommand(shortCommand, alsoUpdateExisting);

            shortCommand = new ShortCommand("Wiktionary", "Dictionary", ' ',
                                            true, "https://en.wiktionary.org/w/index.php?search={UrlEscaped}");
            AddDefaultOrUpdateExistingCommand(shortCommand, alsoUpdateExisting);

            /****************************************************************/
            // Category: Encyclopedia

            shortCommand = new ShortCommand("Britannica", "Encyclopedia", ' ',
                                             false, "https://www.britannica.com/search?query={UrlEscaped}");
            AddDefaultOrUpdateExistingCommand(shortCommand, alsoUpdateExisting);

            shortCommand = new ShortCommand("Wikipedia", "Encyclopedia", ' ',
                                            true, "https://en.wikipedia.org/w/index.php?search={UrlEscaped}");
            AddDefaultOrUpdateExistingCommand(shortCommand, alsoUpdateExisting);

            /****************************************************************/
            // Category: Health

            shortCommand = new ShortCommand("SkipThePie", "Health", ' ',
                                            true, "http://skipthepie.org/?q={UrlEscaped}");
            AddDefaultOrUpdateExistingCommand(shortCommand, alsoUpdateExisting);
            
            /****************************************************************/
            // Category: Map

            shortCommand = new ShortCommand("Bing", "Map", ' ',
                                            false, "https://www.bing.com/mapspreview?where1={UrlEscaped}");
            AddDefaultOrUpdateExistingCommand(shortCommand, alsoUpdateExisting);

            // This display name is reused in other categories below; when more than one of them
            // has ShowInMenu set, HasMultipleVisibleDisplayNames reports true for it.
            shortCommand = new ShortCommand("Google", "Map", ' ',
                                            true, "https://maps.google.com/maps?q={UrlEscaped}&zoom=14&maptype=roadmap");
            AddDefaultOrUpdateExistingCommand(shortCommand, alsoUpdateExisting);

            /****************************************************************/
            // Category: Movies

            shortCommand = new ShortCommand("IMDB", "Movies", ' ',
                                            true, "http://www.imdb.com/find?q={UrlEscaped}");
            AddDefaultOrUpdateExistingCommand(shortCommand, alsoUpdateExisting);

            /****************************************************************/
            // Category: News

            shortCommand = new ShortCommand("Google", "News", ' ',
                                             false, "https://www.google.com/search?q={UrlEscaped}&tbm=nws");
            AddDefaultOrUpdateExistingCommand(shortCommand, alsoUpdateExisting);

            /****************************************************************/
            // Category: Science

            shortCommand = new ShortCommand("Scholar", "Science", ' ',
                                             false, "https://www.semanticscholar.org/search?q={UrlEscaped}");
            AddDefaultOrUpdateExistingCommand(shortCommand, alsoUpdateExisting);

            /****************************************************************/
            // Category: Search

            shortCommand = new ShortCommand("Bing", "Search", ' ',
                                             false, "https://www.bing.com/search?q={UrlEscaped}");
            AddDefaultOrUpdateExistingCommand(shortCommand, alsoUpdateExisting);

            shortCommand = new ShortCommand("Google", "Search", ' ',
                                            true, "https://www.google.com/search?q={UrlEscaped}");
            AddDefaultOrUpdateExistingCommand(shortCommand, alsoUpdateExisting);

            shortCommand = new ShortCommand("IxQuick", "Search", ' ',
                                            true, "https://www.ixquick.com/do/search?query={UrlEscaped}");
            AddDefaultOrUpdateExistingCommand(shortCommand, alsoUpdateExisting);

            shortCommand = new ShortCommand("Yahoo", "Search", ' ',
                                             false, "https://search.yahoo.com/search?p={UrlEscaped}");
            AddDefaultOrUpdateExistingCommand(shortCommand, alsoUpdateExisting);

            /****************************************************************/
            // Category: Shop

            shortCommand = new ShortCommand("Amazon USA", "Shop", ' ',
                                            false, "https://www.amazon.com/s?field-keywords={UrlEscaped}");
            AddDefaultOrUpdateExistingCommand(shortCommand, alsoUpdateExisting);

            /****************************************************************/
            // Category: Social

            shortCommand = new ShortCommand("Facebook", "Social", ' ',
                                            false, "https://www.facebook.com/search/top/?q={UrlEscaped}");
            AddDefaultOrUpdateExistingCommand(shortCommand, alsoUpdateExisting);
            
            /****************************************************************/
            // Category: Travel

            shortCommand = new ShortCommand("Booking", "Travel", ' ',
                                            false, "https://www.booking.com/searchresults.html?ss={UrlEscaped}");
            AddDefaultOrUpdateExistingCommand(shortCommand, alsoUpdateExisting);

            shortCommand = new ShortCommand("Expedia", "Travel", ' ',
                                            false, "https://www.expedia.com/Hotel-Search?destination={UrlEscaped}");
            AddDefaultOrUpdateExistingCommand(shortCommand, alsoUpdateExisting);

            shortCommand = new ShortCommand("Google", "Travel", ' ',
                                            false, "https://www.google.com/search?q=travel%20{UrlEscaped}");
            AddDefaultOrUpdateExistingCommand(shortCommand, alsoUpdateExisting);

            shortCommand = new ShortCommand("Hotels", "Travel", ' ',
                                            false, "https://www.hotels.com/search.do?destination={UrlEscaped}");
            AddDefaultOrUpdateExistingCommand(shortCommand, alsoUpdateExisting);

            shortCommand = new ShortCommand("TripAdvisor", "Travel", ' ',
                false, "https://www.tripadvisor.com/search?q={UrlEscaped}");
            AddDefaultOrUpdateExistingCommand(shortCommand, alsoUpdateExisting);

            shortCommand = new ShortCommand("WikiVoyage", "Travel", ' ',
                                            false, "https://en.wikivoyage.org/w/index.php?search={UrlEscaped}");
            AddDefaultOrUpdateExistingCommand(shortCommand, alsoUpdateExisting);

            /****************************************************************/
            // Category: Video

            shortCommand = new ShortCommand("YouTube", "Video", ' ',
                                            false, "https://www.youtube.com/results?search_query={UrlEscaped}");
            // The last default; an entry added to this method also reaches existing lists on their
            // next deserialization, since Deserialized runs it with updates on.
            AddDefaultOrUpdateExistingCommand(shortCommand, alsoUpdateExisting);
        }

        /********************************************************************/

        private void Deserialized()
        {
            // Runs after loading, so defaults absent from the stored list are added, and stored
            // defaults get their command text refreshed while their shortcut keys stay.
            AddDefaultOrUpdateExistingCommands(true);
        }

        /********************************************************************/

        public override Tuple GetKey(ShortCommand item)
        {
            // A missing item is rejected here before SortKey is read.
            ValidationUtils.ObjectHasContent(item, nameof(item));

            return item.SortKey;
        }

        /********************************************************************/

        public bool HasMultipleVisibleDisplayNames(string displayName)
        {
            int visibleDisplayNameCount = 0;

            // Counts only entries shown in the menu, comparing names with TextUtils.Equals, and
            // stops at the second match. Example: two visible entries with the same name give
            // true; one visible and one hidden give false.
            foreach(ShortCommand shortCommand in this)
            {
                if(shortCommand.ShowInMenu &&
                    TextUtils.Equals(shortCommand.DisplayName, displayName))
                {
                    ++visibleDisplayNameCount;
                    
                    if(visibleDisplayNameCount >= 2)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /********************************************************************/

        public ShortCommand FindByShortcutKey(char shortcutKey)
        {
            // ' ' and '\0' both mean no key, so asking for either finds nothing rather than the
            // first keyless entry.
            if(shortcutKey == ' ' ||
                shortcutKey == '\0')
            {
                return null;
            }

            // Linear scan in sort order; the first holder wins if a key ever appears on two
            // entries.
            foreach(ShortCommand shortCommand in this)
            {
                if(shortCommand.ShortcutKey == shortcutKey)
                {
                    return shortCommand;
                }
            }

            return null;
        }

        /********************************************************************/

        public char GetShortcutKeyIfUnused(char shortcutKey)
        {
            // Returns ' ' both for an empty key and for a taken key, so callers cannot tell the
            // two apart from the result.
            if(shortcutKey == ' ' ||
                shortcutKey == '\0')
            {
                return ' ';
            }

            foreach(ShortCommand shortCommand in this)
            {
                if(shortCommand.ShortcutKey == shortcutKey)
                {
                    return ' ';
                }
            }

            // Reached only when no entry holds the key, including when the list is empty.
            return shortcutKey;
        }

        /********************************************************************/

        public bool IsShortcutKeyUnused(char shortcutKey)
        {
            // '\0' and ' ' report false, the same as a taken key.
            return GetShortcutKeyIfUnused(shortcutKey) != ' ';
        }

        /********************************************************************/

        public void MoveShortcutKey(char shortcutKey, ShortCommand newShortCommand)
        {
            ValidationUtils.ObjectHasContent(newShortCommand, "shortCommand");

            // Every current holder of the key loses it first, so afterwards newShortCommand is its
            // only holder; newShortCommand need not be in the list.
            if(shortcutKey != ' ')
            {
                foreach(ShortCommand shortCommand in this)
                {
                    if(shortCommand.ShortcutKey == shortcutKey)
                    {
                        shortCommand.ShortcutKey = ' ';
                    }
                }
            }

            // With ' ' the clearing pass is skipped and this line simply removes newShortCommand's
            // key.
            newShortCommand.ShortcutKey = shortcutKey;
        }

        /********************************************************************/
    }
}
