/*
 * Runs the help window: a topic tree, a search box, and a content area that is rebuilt in code for
 * each topic, search result list or error message. Picking a tree item fetches the topic from the
 * help content service, builds a panel for it and caches that panel by key. Typing two or more
 * characters runs a search and lists up to ten clickable result cards with the matched words
 * highlighted. Clicking a card selects the matching tree item, and the tree's selection handler
 * then shows the topic. Opening with a context string maps it to a topic key and, once the window
 * has loaded, shows that topic and selects it in the tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using FontAwesome6;
using FontAwesome6.Fonts;
using Telerik.Windows.Controls;
using GTP.Services;
using GTP.Extensions;

namespace GTP.DialogWindows
{
    /// <summary>
    /// Interaction logic for HelpMainDialog.xaml
    /// </summary>
    public partial class HelpMainDialog : Window
    {
        /// <summary>
        /// Resolved once in the constructor; every content lookup, availability check and search in
        /// this dialog goes through it.
        /// </summary>
        private readonly IHelpContentService _helpContentService;
        /// <summary>
        /// Built topic panels keyed by content key, filled only by ShowContent and never emptied,
        /// so a topic keeps its first-built panel for the window's lifetime. A cached element can
        /// be shown again because ContentPanel is cleared before the element is added back.
        /// </summary>
        private readonly Dictionary<string, UIElement> _contentCache = new();
        /// <summary>
        /// Trimmed search box text, kept so that tree navigation knows whether an active search has
        /// to be cleared.
        /// </summary>
        private string _currentSearchTerm = "";

        /// <summary>
        /// If the application is not App, has no provider or has no registration, a directly
        /// constructed HelpContentService is used, so the dialog still works without the container.
        /// </summary>
        public HelpMainDialog()
        {
            // Must run first so that SearchBox, NavigationTree, ContentPanel and
            // ContentScrollViewer exist before any handler touches them.
            this.InitializeComponent();
            this.ApplyThemeTitleBar();
            
            // Hole HelpContentService aus DI Container
            var app = Application.Current as App;
            var serviceProvider = app?.ServiceProvider;
            _helpContentService = serviceProvider?.GetService<IHelpContentService>() ?? new HelpContentService();
            
            // Setze Fokus auf Suchfeld beim Laden
            this.Loaded += (s, e) => SearchBox.Focus();
        }

        /// <summary>
        /// Chains to the parameterless constructor and defers navigation to Loaded, so the tree
        /// items exist and can be expanded when it runs.
        /// </summary>
        public HelpMainDialog(string context) : this()
        {
            // Wenn ein Kontext übergeben wurde, navigiere zur entsprechenden Hilfeseite
            if (!string.IsNullOrEmpty(context))
            {
                // Subscribed after the focus handler from the chained constructor, so on Loaded
                // the search box gets focus first and the topic is shown afterwards.
                this.Loaded += (s, e) => NavigateToContext(context);
            }
        }

        /// <summary>
        /// Navigiert zu einer bestimmten Hilfeseite basierend auf dem Kontext
        /// </summary>
        /// <param name="context">Kontext-Name (z.B. "Students", "Teachers", "Reports")</param>
        public void NavigateToContext(string context)
        {
            // A null or empty context does nothing and leaves the current display as it is.
            if (string.IsNullOrEmpty(context)) return;

            // Normalisiere Kontext und versuche Content zu finden
            var contentKey = MapContextToContentKey(context);
            // Contexts that are not in the table map to null and are ignored without any message.
            if (!string.IsNullOrEmpty(contentKey))
            {
                // Expandiere entsprechenden Tree-Node
                ExpandTreeNodeForContent(contentKey);
                
                // Zeige Inhalt
                try
                {
                    // Fetched and rendered here directly rather than through ShowContent, so this
                    // panel does not go into the cache.
                    var helpContent = _helpContentService.GetContent(contentKey);
                    if (helpContent != null)
                    {
                        var contentPanel = CreateContentPanel(helpContent);
                        ContentPanel.Children.Clear();
                        ContentPanel.Children.Add(contentPanel);
                        ContentScrollViewer.ScrollToTop();
                    }
                }
                catch (Exception ex)
                {
                    // Failures from the service or from panel building replace the content with an
                    // error panel instead of escaping the Loaded handler.
                    ShowErrorContent($"Fehler beim Laden der Hilfe: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Mappt UI-Kontext auf interne Content-Keys
        /// </summary>
        /// <param name="context">UI-Kontext</param>
        /// <returns>Interner Content-Key oder null</returns>
        private string? MapContextToContentKey(string context)
        {
            // Maps English and German context names to content keys. The OrdinalIgnoreCase
            // comparer treats "Kinder", "KINDER" and "kinder" alike, so each maps to
            // "students-basics". Umlaut names such as "lehrkräfte" and "über" still need the
            // umlaut, because spellings without it are not listed.
            var contextMapping = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "students", "students-basics" },
                { "kinder", "students-basics" },
                { "children", "students-basics" },
                { "teachers", "teachers-basics" },
                { "lehrkräfte", "teachers-basics" },
                { "lehrkraft", "teachers-basics" },
                { "classes", "classes-creation" },
                { "klassen", "classes-creation" },
                { "offerings", "offerings-types" },
                { "angebote", "offerings-types" },
                { "reports", "reports-overview" },
                { "berichte", "reports-overview" },
                { "administration", "admin-license" },
                { "admin", "admin-license" },
                { "templates", "templates-excel" },
                { "vorlagen", "templates-excel" },
                { "backup", "backup-create" },
                { "datenmanagement", "backup-create" },
                { "about", "about-version" },
                { "über", "about-version" }
            };

            // Returns null for any context not in the table, which NavigateToContext treats as
            // nothing to show.
            return contextMapping.TryGetValue(context, out var contentKey) ? contentKey : null;
        }

        /// <summary>
        /// Expandiert den entsprechenden Tree-Node für einen Content-Key
        /// </summary>
        /// <param name="contentKey">Content-Key</param>
        private void ExpandTreeNodeForContent(string contentKey)
        {
            // Returns early when the service reports the key unavailable, so the tree is left
            // unchanged for unknown topics.
            if (string.IsNullOrEmpty(contentKey) || !_helpContentService.IsContentAvailable(contentKey))
                return;

            // The content is needed only for its Category, which is matched against the section
            // headers below.
            var helpContent = _helpContentService.GetContent(contentKey);
            if (helpContent == null) return;

            // Suche entsprechendes Tree-Item und expandiere es
            this.Dispatcher.BeginInvoke(() =>
            {
                // The work is queued on the dispatcher at Loaded priority, so it runs later on the
                // UI thread. Any exception thrown while changing the tree is swallowed, and the
                // tree keeps whatever state it had reached.
                try
                {
                    // Only top-level items are treated as sections; each section's header text is
                    // compared with the topic's category.
                    foreach (var item in NavigationTree.Items)
                    {
                        if (item is RadTreeViewItem sectionItem)
                        {
                            // Prüfe ob das Section-Item zum Content gehört
                            var sectionHeader = sectionItem.Header?.ToString() ?? "";
                            // This is a substring match, and the first header that contains the
                            // category wins. For example, category "Berichte" matches a header
                            // "Berichte & Export". An empty category matches the first section,
                            // since Contains("") is true.
                            if (sectionHeader.Contains(helpContent.Category))
                            {
                                // Klappe alle anderen Section-Items zu
                                foreach (var otherItem in NavigationTree.Items)
                                {
                                    // Collapses every other section, so only the matched section
                                    // stays open.
                                    if (otherItem is RadTreeViewItem otherSection && otherSection != sectionItem)
                                    {
                                        otherSection.IsExpanded = false;
                                    }
                                }

                                // Expandiere das Section-Item
                                sectionItem.IsExpanded = true;
                                
                                // Suche das spezifische Child-Item
                                foreach (var child in sectionItem.Items)
                                {
                                    // The topic node is the direct child whose Tag string equals
                                    // the key; deeper levels under the section are not searched.
                                    if (child is RadTreeViewItem childItem && childItem.Tag?.ToString() == contentKey)
                                    {
                                        // Hebe die Auswahl der anderen Child-Items auf
                                        foreach (var sibling in sectionItem.Items)
                                        {
                                            if (sibling is RadTreeViewItem siblingItem)
                                            {
                                                // Deselects every sibling, including the target
                                                // itself, before the target is selected.
                                                siblingItem.IsSelected = false;
                                            }
                                        }

                                        // Selecting the item goes through
                                        // NavigationTree_SelectionChanged in the same way
                                        // NavigateToContent relies on, so ShowContent shows the
                                        // topic again and caches its panel.
                                        childItem.IsSelected = true;
                                        childItem.BringIntoView();
                                        // Stops at the first matching child, and the break that
                                        // follows also stops the scan after the first matching
                                        // section.
                                        break;
                                    }
                                }
                                break;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Ignoriere Fehler bei der UI-Manipulation
                }
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Behandelt Änderungen im Suchfeld
        /// </summary>
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Whitespace-only input trims to empty and is treated like a cleared box.
            _currentSearchTerm = SearchBox.Text?.Trim() ?? "";
            
            // An empty term hands off to ShowWelcomeContent. A single character does nothing, so
            // the previous content stays on screen.
            if (string.IsNullOrEmpty(_currentSearchTerm))
            {
                ShowWelcomeContent();
            }
            else if (_currentSearchTerm.Length >= 2)
            {
                // Suche ausführen wenn mindestens 2 Zeichen eingegeben wurden
                PerformSearch(_currentSearchTerm);
            }
        }

        /// <summary>
        /// Behandelt Auswahl im Navigationsbaum
        /// </summary>
        private void NavigationTree_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Items without a Tag carry no content key and are ignored.
            if (NavigationTree.SelectedItem is RadTreeViewItem selectedItem && 
                selectedItem.Tag != null)
            {
                var contentKey = selectedItem.Tag.ToString();
                ShowContent(contentKey);
                
                // Lösche Suchtext bei manueller Navigation
                if (!string.IsNullOrEmpty(_currentSearchTerm))
                {
                    // Assigning the text raises SearchBox_TextChanged at once, which also empties
                    // the stored term; the field is reset here explicitly as well.
                    SearchBox.Text = "";
                    _currentSearchTerm = "";
                }
            }
        }

        /// <summary>
        /// Zeigt den Inhalt für einen bestimmten Content-Key an
        /// </summary>
        private void ShowContent(string? contentKey)
        {
            // On a cache hit the stored panel is shown without calling the service. On a miss the
            // panel is built, cached and shown. If the service returns null, the display stays as
            // it is and nothing is cached.
            try
            {
                // Nutze Cache falls verfügbar
                if (_contentCache.ContainsKey(contentKey))
                {
                    ContentPanel.Children.Clear();
                    ContentPanel.Children.Add(_contentCache[contentKey]);
                    ContentScrollViewer.ScrollToTop();
                    return;
                }

                var helpContent = _helpContentService.GetContent(contentKey);
                if (helpContent != null)
                {
                    var contentPanel = CreateContentPanel(helpContent);
                    // Stored before display, so the next selection of the same key takes the
                    // cached path.
                    _contentCache[contentKey] = contentPanel;
                    
                    ContentPanel.Children.Clear();
                    ContentPanel.Children.Add(contentPanel);
                    ContentScrollViewer.ScrollToTop();
                }
            }
            catch (Exception ex)
            {
                // On an exception nothing is cached for the key, so selecting it again retries the
                // service.
                ShowErrorContent($"Fehler beim Laden der Hilfe: {ex.Message}");
            }
        }

        /// <summary>
        /// Führt eine Suche nach Hilfeinhalten durch
        /// </summary>
        /// <param name="searchTerm">Suchbegriff</param>
        private void PerformSearch(string searchTerm)
        {
            try
            {
                // The service decides which entries match and in what order; this dialog only
                // renders what it returns.
                var searchResults = _helpContentService.SearchContent(searchTerm);
                ShowSearchResults(searchTerm, searchResults);
            }
            catch (Exception ex)
            {
                // A search failure replaces the content area with an error panel; the search box
                // text is left as typed.
                ShowErrorContent($"Fehler bei der Suche: {ex.Message}");
            }
        }

        /// <summary>
        /// Zeigt Suchergebnisse in der ContentPanel an
        /// </summary>
        /// <param name="searchTerm">Suchbegriff</param>
        /// <param name="results">Suchergebnisse</param>
        private void ShowSearchResults(string searchTerm, List<HelpSearchResult> results)
        {
            // Cleared first, so the results replace any topic or error message that was shown.
            ContentPanel.Children.Clear();

            var mainPanel = new StackPanel();

            // Such-Header
            var searchHeader = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 20)
            };

            var searchIcon = new ImageAwesome
            {
                Icon = EFontAwesomeIcon.Solid_MagnifyingGlass,
                Width = 24,
                Height = 24,
                Foreground = (Brush)FindResource("PrimaryBrush"),
                Margin = new Thickness(0, 0, 12, 0)
            };
            searchHeader.Children.Add(searchIcon);

            var searchTitle = new TextBlock
            {
                Text = $"Suchergebnisse für \"{searchTerm}\"",
                Style = (Style)FindResource("MainHeaderStyle"),
                Margin = new Thickness(0)
            };
            searchHeader.Children.Add(searchTitle);

            mainPanel.Children.Add(searchHeader);

            // Ergebnisanzahl
            var countText = new TextBlock
            {
                Text = $"{results.Count} Ergebnis(se) gefunden",
                FontSize = 14,
                Foreground = (Brush)FindResource("TextTertiaryBrush"),
                Margin = new Thickness(0, 0, 0, 20)
            };
            // The count shows the full number of results, even though at most ten are rendered
            // below.
            mainPanel.Children.Add(countText);

            // An empty result list shows a framed hint in place of result cards.
            if (!results.Any())
            {
                var noResultsBorder = new Border
                {
                    Background = (Brush)FindResource("BackgroundOverlayBrush"),
                    BorderBrush = (Brush)FindResource("BorderBrush"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(20),
                    Margin = new Thickness(0, 10, 0, 0)
                };

                var noResultsText = new TextBlock
                {
                    Text = $"Keine Ergebnisse für \"{searchTerm}\" gefunden.\n\nVersuchen Sie es mit anderen Suchbegriffen oder wählen Sie einen Bereich aus der Navigation links.",
                    FontSize = 14,
                    Foreground = (Brush)FindResource("TextSecondaryBrush"),
                    TextWrapping = TextWrapping.Wrap
                };

                noResultsBorder.Child = noResultsText;
                mainPanel.Children.Add(noResultsBorder);
            }
            else
            {
                // Ergebnisse anzeigen
                foreach (var result in results.Take(10)) // Limitiere auf 10 Ergebnisse
                {
                    // Only the first ten results get a card, in the order the service returned
                    // them.
                    var resultPanel = CreateSearchResultPanel(result, searchTerm);
                    mainPanel.Children.Add(resultPanel);
                }

                // Reports the hidden remainder. For example, 14 results give ten cards and the
                // line "... und 4 weitere Ergebnisse".
                if (results.Count > 10)
                {
                    var moreResultsText = new TextBlock
                    {
                        Text = $"... und {results.Count - 10} weitere Ergebnisse",
                        FontSize = 13,
                        Foreground = (Brush)FindResource("TextTertiaryBrush"),
                        Margin = new Thickness(0, 15, 0, 0)
                    };
                    mainPanel.Children.Add(moreResultsText);
                }
            }

            ContentPanel.Children.Add(mainPanel);
            // Jumps back to the top so the header of the new result list is visible.
            ContentScrollViewer.ScrollToTop();
        }

        /// <summary>
        /// Erstellt ein Panel für ein einzelnes Suchergebnis
        /// </summary>
        /// <param name="result">Suchergebnis</param>
        /// <param name="searchTerm">Suchbegriff für Highlighting</param>
        /// <returns>Panel-Element</returns>
        private Border CreateSearchResultPanel(HelpSearchResult result, string searchTerm)
        {
            // The whole border is the clickable card; the hand cursor and the hover handlers below
            // mark it as a link.
            var resultBorder = new Border
            {
                Background = Brushes.White,
                BorderBrush = (Brush)FindResource("BorderBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(15),
                Margin = new Thickness(0, 0, 0, 10),
                Cursor = Cursors.Hand
            };

            var contentStack = new StackPanel();

            // Titel
            var titleText = new TextBlock
            {
                Text = result.Title,
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("PrimaryBrush"),
                Margin = new Thickness(0, 0, 0, 5)
            };
            contentStack.Children.Add(titleText);

            // Kategorie
            var categoryText = new TextBlock
            {
                Text = result.Category,
                FontSize = 12,
                Foreground = (Brush)FindResource("TextTertiaryBrush"),
                Margin = new Thickness(0, 0, 0, 8)
            };
            contentStack.Children.Add(categoryText);

            // Vorschau mit Highlighting
            var previewText = new TextBlock
            {
                FontSize = 14,
                Foreground = (Brush)FindResource("TextSecondaryBrush"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 5)
            };

            // Text mit markierten Suchbegriffen
            var highlightedText = HighlightSearchTerms(result.Preview, searchTerm);
            // The preview becomes separate runs, so matched words can be styled on their own
            // inside a single TextBlock.
            previewText.Inlines.AddRange(highlightedText);
            contentStack.Children.Add(previewText);

            resultBorder.Child = contentStack;

            // Click-Event zum Navigieren zum Inhalt
            resultBorder.MouseLeftButtonUp += (s, e) =>
            {
                // If a tree item was found and selected, its selection handler has already emptied
                // the box, and this assignment changes nothing. When no item carries the key, it
                // is this assignment that clears the search.
                NavigateToContent(result.ContentKey);
                SearchBox.Text = ""; // Lösche Suche nach Navigation
            };

            // Hover-Effekt
            resultBorder.MouseEnter += (s, e) =>
            {
                // Hover switches to highlight brushes and a thicker border; MouseLeave restores
                // the values the card was created with.
                resultBorder.Background = (Brush)FindResource("PrimaryLightBackgroundBrush") ?? 
                    (Brush)FindResource("LightBlueBackgroundBrush");
                resultBorder.BorderBrush = (Brush)FindResource("PrimaryLightBrush");
                resultBorder.BorderThickness = new Thickness(2);
            };

            resultBorder.MouseLeave += (s, e) =>
            {
                resultBorder.Background = Brushes.White;
                resultBorder.BorderBrush = (Brush)FindResource("BorderBrush");
                resultBorder.BorderThickness = new Thickness(1);
            };

            return resultBorder;
        }

        /// <summary>
        /// Hebt Suchbegriffe in einem Text hervor
        /// </summary>
        /// <param name="text">Original-Text</param>
        /// <param name="searchTerm">Suchbegriff</param>
        /// <returns>Inline-Elemente mit Highlighting</returns>
        private IEnumerable<Inline> HighlightSearchTerms(string text, string searchTerm)
        {
            // With no text or no term, the text is returned unchanged as a single plain run.
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(searchTerm))
            {
                yield return new Run(text);
                yield break;
            }

            // Each word is highlighted on its own; for example, "neue Klasse" looks for "neue" and
            // for "Klasse".
            var searchTerms = searchTerm.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var currentText = text;
            var index = 0;

            // Each pass finds the earliest occurrence of any term at or after index. When two
            // terms start at the same position, the term listed first wins, because only a
            // strictly smaller position replaces the current match.
            while (index < currentText.Length)
            {
                var nextMatchIndex = currentText.Length;
                var matchedTerm = "";

                // Finde nächsten Suchbegriff
                foreach (var term in searchTerms)
                {
                    // The comparison ignores case, so "klasse" also matches "Klasse".
                    var termIndex = currentText.IndexOf(term, index, StringComparison.OrdinalIgnoreCase);
                    if (termIndex >= 0 && termIndex < nextMatchIndex)
                    {
                        nextMatchIndex = termIndex;
                        matchedTerm = term;
                    }
                }

                // Text vor dem Match
                if (nextMatchIndex > index)
                {
                    // Emits the unmatched stretch before the match, or the whole remaining tail
                    // once no term occurs any more.
                    yield return new Run(currentText.Substring(index, nextMatchIndex - index));
                }

                // Match hervorheben
                if (!string.IsNullOrEmpty(matchedTerm) && nextMatchIndex < currentText.Length)
                {
                    // The highlighted characters are taken from the text itself, so its own casing
                    // is kept. For example, term "klasse" in "Klassen anlegen" gives a bold
                    // "Klasse" followed by a plain "n anlegen".
                    yield return new Run(currentText.Substring(nextMatchIndex, matchedTerm.Length))
                    {
                        Background = (Brush)FindResource("WarningBackgroundBrush") ?? 
                            (Brush)new SolidColorBrush(Color.FromRgb(255, 255, 153)),
                        FontWeight = FontWeights.Bold
                    };

                    // Moving index past the match means every pass makes progress, so the loop
                    // runs once per match plus one final pass.
                    index = nextMatchIndex + matchedTerm.Length;
                }
                else
                {
                    // No further match was found and the tail has already been emitted above, so
                    // the loop ends.
                    break;
                }
            }
        }

        /// <summary>
        /// Navigiert zu einem bestimmten Inhalt
        /// </summary>
        /// <param name="contentKey">Content-Key</param>
        private void NavigateToContent(string contentKey)
        {
            // Finde den entsprechenden Tree-Item und wähle ihn aus
            var treeItem = FindTreeItemByTag(NavigationTree, contentKey);
            // When no tree item carries the key, nothing is selected and the display is unchanged.
            if (treeItem != null)
            {
                // An item that is already selected raises no SelectionChanged, so its content is
                // shown directly.
                if (treeItem.IsSelected)
                    ShowContent(contentKey);
                // On an item that was not yet selected, this raises
                // NavigationTree_SelectionChanged, which shows the content and caches it.
                treeItem.IsSelected = true;
                // Scrolls the tree so the selected topic is visible.
                treeItem.BringIntoView();
                
                // Expandiere parent items
                var parent = treeItem.ParentItem;
                if (parent != null)
                {
                    // Only the direct parent is expanded; ancestors further up are left as they
                    // are.
                    parent.IsExpanded = true;
                }
            }
        }

        /// <summary>
        /// Findet ein Tree-Item anhand seines Tags
        /// </summary>
        /// <param name="treeView">RadTreeView</param>
        /// <param name="tag">Tag zum Suchen</param>
        /// <returns>TreeViewItem oder null</returns>
        private RadTreeViewItem? FindTreeItemByTag(RadTreeView treeView, string tag)
        {
            // Searches depth first in tree order and returns the first item whose Tag string
            // equals the key, so a duplicated tag resolves to the earliest item. The foreach casts
            // every item to RadTreeViewItem, so every level must contain only that type.
            foreach (RadTreeViewItem item in treeView.Items)
            {
                var found = FindTreeItemByTagRecursive(item, tag);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Rekursive Suche nach Tree-Item anhand des Tags
        /// </summary>
        /// <param name="item">Tree-Item</param>
        /// <param name="tag">Tag zum Suchen</param>
        /// <returns>TreeViewItem oder null</returns>
        private RadTreeViewItem? FindTreeItemByTagRecursive(RadTreeViewItem item, string tag)
        {
            // Checks the item itself before its children, so a parent with a matching tag wins
            // over its descendants.
            if (item.Tag?.ToString() == tag)
                return item;

            foreach (RadTreeViewItem childItem in item.Items)
            {
                var found = FindTreeItemByTagRecursive(childItem, tag);
                if (found != null) return found;
            }

            return null;
        }


        /// <summary>
        /// Erstellt ein Panel für den Hilfeinhalt
        /// </summary>
        /// <param name="content">Hilfeinhalt</param>
        /// <returns>StackPanel mit der Contenteinheit</returns>
        private StackPanel CreateContentPanel(HelpContent content)
        {
            // Builds the topic from top to bottom: the title, then for each section its header,
            // text, bullets and tip box, each one only when present.
            var contentPanel = new StackPanel();

            // Titel
            var titleText = new TextBlock
            {
                Text = content.Title,
                Style = (Style)FindResource("MainHeaderStyle")
            };
            contentPanel.Children.Add(titleText);

            // Abschnitte
            foreach (var section in content.Sections)
            {
                // A section may leave out its header or its text; an empty part adds no element at
                // all.
                if (!string.IsNullOrEmpty(section.Header))
                {
                    var sectionHeaderText = new TextBlock
                    {
                        Text = section.Header,
                        Style = (Style)FindResource("SubHeaderStyle")
                    };
                    contentPanel.Children.Add(sectionHeaderText);
                }

                if (!string.IsNullOrEmpty(section.Content))
                {
                    var contentText = new TextBlock
                    {
                        Text = section.Content,
                        Style = (Style)FindResource("ContentTextStyle")
                    };
                    contentPanel.Children.Add(contentText);
                }

                // Bullet Points
                foreach (var bulletPoint in section.BulletPoints)
                {
                    // Each bullet becomes its own TextBlock with a leading bullet character; an
                    // empty list adds nothing.
                    var bulletText = new TextBlock
                    {
                        Text = $"• {bulletPoint}",
                        Style = (Style)FindResource("BulletTextStyle")
                    };
                    contentPanel.Children.Add(bulletText);
                }

                // Info Panel
                if (!string.IsNullOrEmpty(section.InfoPanel))
                {
                    // Section InfoPanel text is shown as a styled tip box with a lightbulb icon
                    // and the fixed heading "Tipp".
                    var infoPanel = new Border
                    {
                        Style = (Style)FindResource("InfoPanelStyle")
                    };

                    var infoStack = new StackPanel();
                    
                    var infoHeaderPanel = new StackPanel
                    {
                        Orientation = System.Windows.Controls.Orientation.Horizontal,
                        Margin = new Thickness(0, 0, 0, 10)
                    };
                    
                    var infoIcon = new ImageAwesome
                    {
                        Icon = EFontAwesomeIcon.Solid_Lightbulb,
                        Width = 20,
                        Height = 20,
                        Foreground = (Brush)FindResource("InfoBrush"),
                        Margin = new Thickness(0, 0, 10, 0)
                    };
                    infoHeaderPanel.Children.Add(infoIcon);
                    
                    var infoTitle = new TextBlock
                    {
                        Text = "Tipp",
                        FontSize = 16,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = (Brush)FindResource("InfoBrush")
                    };
                    infoHeaderPanel.Children.Add(infoTitle);
                    
                    infoStack.Children.Add(infoHeaderPanel);
                    
                    var infoText = new TextBlock
                    {
                        Text = section.InfoPanel,
                        Style = (Style)FindResource("ContentTextStyle"),
                        Margin = new Thickness(0)
                    };
                    infoStack.Children.Add(infoText);

                    infoPanel.Child = infoStack;
                    contentPanel.Children.Add(infoPanel);
                }
            }

            // The caller either caches the returned panel (ShowContent) or shows it directly
            // (NavigateToContext).
            return contentPanel;
        }


        private void ShowWelcomeContent()
        {
        }

        /// <summary>
        /// Zeigt Fehlermeldung
        /// </summary>
        /// <param name="errorMessage">Fehlermeldung</param>
        private void ShowErrorContent(string errorMessage)
        {
            // Replaces all content with a red title and the message; error panels are never
            // cached.
            ContentPanel.Children.Clear();

            var errorPanel = new StackPanel();

            var errorTitle = new TextBlock
            {
                Text = "Fehler",
                Style = (Style)FindResource("MainHeaderStyle"),
                Foreground = (Brush)FindResource("ErrorBrush")
            };
            errorPanel.Children.Add(errorTitle);

            var errorMessageText = new TextBlock
            {
                Text = errorMessage,
                Style = (Style)FindResource("ContentTextStyle")
            };
            errorPanel.Children.Add(errorMessageText);

            ContentPanel.Children.Add(errorPanel);
            ContentScrollViewer.ScrollToTop();
        }

        /// <summary>
        /// Schließt den Dialog
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult requires the window to have been opened with ShowDialog, and
            // the caller then receives true.
            this.DialogResult = true;
            this.Close();
        }
    }
}
