/*
 * Holds a fixed catalogue of German help topics in memory and answers key lookups, category lists
 * and keyword searches over it. The constructor fills a dictionary keyed by topic key through nine
 * private Add methods. It then derives the sorted, distinct category list from what was stored, so
 * both collections are complete before any public method runs, and no method here changes them
 * later. SearchContent lowercases the query and splits it on spaces, then scores every topic with
 * CalculateRelevance. For each topic scoring above zero it builds a preview with GeneratePreview
 * and a list of found terms with GetMatchedTerms, then sorts by score. All matching is plain
 * substring containment on lowercased text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GTP.Services
{
    /// <summary>
    /// Implementierung des HelpContentService mit vollständigem Hilfe-Content
    /// </summary>
    public class HelpContentService : IHelpContentService
    {
        /// <summary>
        /// Maps each topic key to its help entry. The Add methods store entries by indexer
        /// assignment, so a key written twice keeps only the later entry. The default string
        /// comparer makes lookups ordinal and case-sensitive. The Key property inside each entry
        /// must equal its dictionary key, because search results report the property while
        /// GetContent and IsContentAvailable look up the dictionary key.
        /// </summary>
        private readonly Dictionary<string, HelpContent> _contents;
        /// <summary>
        /// Sorted, distinct category names, derived from the stored entries as the last step of
        /// InitializeContent. The list is only correct once every Add method has run. No method in
        /// this class adds to or removes from it afterwards.
        /// </summary>
        private readonly List<string> _categories;

        /// <summary>
        /// Builds the whole catalogue eagerly, so each instance carries its own 52 topic entries
        /// and no public method has to check whether loading has already happened.
        /// </summary>
        public HelpContentService()
        {
            _contents = new Dictionary<string, HelpContent>();
            _categories = new List<string>();
            // Must come after both collections are allocated: the Add methods write straight into
            // _contents, and the final category step reads it back.
            InitializeContent();
        }

        /// <summary>
        /// Returns the stored entry itself, not a copy, so any change a caller makes to it shows up
        /// in later lookups and searches. Lookup is exact and case-sensitive: "backup-create" finds
        /// an entry, but "Backup-Create" returns null. A null key makes TryGetValue throw
        /// ArgumentNullException.
        /// </summary>
        public HelpContent GetContent(string contentKey)
        {
            if (_contents.TryGetValue(contentKey, out HelpContent content))
            {
                return content;
            }
            // An unknown key yields null rather than an exception, so callers must check the
            // result or ask IsContentAvailable first.
            return null;
        }

        /// <summary>
        /// Returns every topic whose score is above zero, highest score first, each with a preview
        /// and the query terms found in it. For the query "backup", the four Datenmanagement topics
        /// come back as backup-details (11.9), backup-create (7.6), backup-automatic (7.4) and
        /// backup-restore (7.3). They rank ahead of topics that mention backups only in bullet
        /// points, which score 0.8 or 1.6.
        /// </summary>
        public List<HelpSearchResult> SearchContent(string searchTerm)
        {
            // Null, empty or whitespace-only input returns a new empty list without scoring
            // anything, so callers never receive null from this method.
            if (string.IsNullOrWhiteSpace(searchTerm))
            {
                return new List<HelpSearchResult>();
            }

            // Lowercases with the current culture and splits only on the space character. Empty
            // pieces from repeated spaces are dropped, but tabs stay inside a term and duplicate
            // terms are kept. "  Kopieren  F4 " becomes ["kopieren", "f4"]. "pdf pdf" yields two
            // identical terms, which doubles every score contribution and lists "pdf" twice in
            // MatchedTerms. A "+" is not a separator, so "strg+z" stays one term.
            var searchTerms = searchTerm.ToLower().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var results = new List<HelpSearchResult>();

            // Every stored topic is scored on every call, with no index. The work grows with the
            // number of topics times the number of terms times the text length of each topic.
            foreach (var kvp in _contents)
            {
                var content = kvp.Value;
                // The score is a weighted count of substring hits over title, keywords, section
                // headers, section contents and bullet points. InfoPanel text plays no part.
                var relevance = CalculateRelevance(content, searchTerms);
                
                // Any single hit keeps the topic, even one bullet worth 0.8. A topic that mentions
                // a term only in an InfoPanel scores 0 and is left out.
                if (relevance > 0)
                {
                    // Both helpers run only for kept topics, and both inspect fewer fields than
                    // the score: neither looks at bullet points. A topic found through bullets
                    // alone therefore gets its first section as preview and an empty MatchedTerms
                    // list.
                    var preview = GeneratePreview(content, searchTerms);
                    var matchedTerms = GetMatchedTerms(content, searchTerms);

                    // ContentKey is taken from the entry's Key property, not from the dictionary
                    // key. A caller passing it to GetContent only finds the entry if the two
                    // strings agree.
                    results.Add(new HelpSearchResult
                    {
                        ContentKey = content.Key,
                        Title = content.Title,
                        Category = content.Category,
                        Preview = preview,
                        Relevance = relevance,
                        MatchedTerms = matchedTerms
                    });
                }
            }

            // OrderByDescending is a stable sort, so topics with equal scores keep the order in
            // which the dictionary enumerates them. For "template", the three Vorlagen topics each
            // score 2.0 and keep that relative order. Each call returns a new list.
            return results.OrderByDescending(r => r.Relevance).ToList();
        }

        public List<string> GetAvailableCategories()
        {
            // Returns a fresh list on every call, so callers can sort or modify it without
            // touching the cached categories.
            return _categories.ToList();
        }

        /// <summary>
        /// Exact, case-sensitive key check under the same rules as GetContent. A null key throws
        /// ArgumentNullException.
        /// </summary>
        public bool IsContentAvailable(string contentKey)
        {
            return _contents.ContainsKey(contentKey);
        }

        /// <summary>
        /// Fills the catalogue through nine Add methods, one per category, and then collects the
        /// categories. The call order does not change the category list, which is sorted, but it
        /// decides the order in which entries enter the dictionary. Since every Add method assigns
        /// by indexer, a key reused in a later method would silently replace the earlier entry. The
        /// category step must come last because it reads the finished dictionary. Distinct keeps
        /// one name per category, and OrderBy uses the default culture-sensitive comparer, so where
        /// "Über" lands among the nine names depends on the current culture.
        /// </summary>
        private void InitializeContent()
        {
            // Kinder-Themen
            AddStudentsContent();
            
            // Lehrkräfte-Themen
            AddTeachersContent();
            
            // Klassen-Themen
            AddClassesContent();
            
            // Angebote-Themen
            AddOfferingsContent();
            
            // Berichte-Themen
            AddReportsContent();
            
            // Administration-Themen
            AddAdminContent();
            
            // Vorlagen-Themen
            AddTemplatesContent();
            
            // Datenmanagement-Themen
            AddBackupContent();
            
            // Über-Themen
            AddAboutContent();

            // Kategorien sammeln
            _categories.AddRange(_contents.Values.Select(c => c.Category).Distinct().OrderBy(c => c));
        }

        /// <summary>
        /// Registers the thirteen topics of category "Kinder", each keyed with the "students-"
        /// prefix. Every entry repeats its dictionary key in Key and carries keywords plus one or
        /// more sections. The scorer, the preview builder and the matched-term builder all walk
        /// these sections in list order. The first section of each entry therefore doubles as that
        /// entry's fallback preview.
        /// </summary>
        private void AddStudentsContent()
        {
            // Thema: Schülerverwaltung Grundlagen
            _contents["students-basics"] = new HelpContent
            {
                Key = "students-basics",
                Title = "Kinder verwalten - Grundlagen",
                Category = "Kinder",
                Keywords = new List<string> { "kinder", "schüler", "erfassen", "neu", "bearbeiten", "löschen", "grundlagen" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // This first section's Content is the preview whenever a query reaches
                        // this topic only through title or keywords. For "grundlagen", the title
                        // earns 3.0 and the keyword 2.0, while no header, content or bullet
                        // contains the term, giving 5.0. The preview then falls back to this
                        // Content, which is under 200 characters and returned whole. InfoPanel
                        // texts such as the one below are never searched and never used for
                        // previews.
                        Header = "Neues Kind erfassen",
                        Content = "Um ein neues Kind zu erfassen, klicken Sie auf den 'Neues Kind' Button in der Ribbon-Leiste oder verwenden Sie die Tastenkombination Strg+N.",
                        BulletPoints = new List<string>
                        {
                            "Vorname und Nachname sind Pflichtfelder",
                            "Wählen Sie die entsprechende Klasse aus der Dropdown-Liste",
                            "Markieren Sie bei Bedarf den sonderpädagogischen Förderbedarf",
                            "Zusatzinformationen können im Feld 'Zusatz' eingetragen werden"
                        },
                        InfoPanel = "Verwenden Sie Strg+N, um ein neues Kind zu erfassen."
                    },
                    new HelpSection
                    {
                        Header = "Kind bearbeiten",
                        Content = "Doppelklicken Sie auf ein Kind in der Liste oder wählen Sie es aus und klicken auf 'Kind editieren' (Strg+E).",
                        BulletPoints = new List<string>
                        {
                            "Alle Grunddaten können nachträglich geändert werden",
                            "Angebotszuweisungen können über die Wochentag-Tabs verwaltet werden",
                            "Doppelklick öffnet den Bearbeitungsmodus",
                            "Änderungen werden automatisch gespeichert"
                        }
                    },
                    new HelpSection
                    {
                        Header = "Kind löschen",
                        Content = "Wählen Sie ein Kind aus und drücken Sie die Entf-Taste oder klicken Sie auf das Löschen-Symbol.",
                        BulletPoints = new List<string>
                        {
                            "Es erscheint eine Sicherheitsabfrage vor dem Löschen",
                            "Alle Angebotszuweisungen werden ebenfalls entfernt",
                            "Der Löschvorgang kann nicht rückgängig gemacht werden"
                        },
                        InfoPanel = "Der Löschvorgang kann nicht rückgängig gemacht werden."
                    }
                }
            };

            // Thema: Copy & Paste
            _contents["students-copypaste"] = new HelpContent
            {
                Key = "students-copypaste",
                Title = "Kopieren & Einfügen - Angebote effizient zuweisen",
                Category = "Kinder",
                Keywords = new List<string> { "kopieren", "einfügen", "f4", "kopiermodus", "angebote zuweisen", "effizient" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // Query "f4" scores as follows: the keyword "f4" gives 2.0, this section's
                        // Content ("F4-Taste") gives 1.0, and one bullet here and one in the next
                        // section give 0.8 each, for 4.6. The preview is this section's Content,
                        // because it is the first section whose header or content contains the
                        // term.
                        Header = "Kopiermodus aktivieren",
                        Content = "Drücken Sie die F4-Taste oder klicken Sie auf den Kopieren/Einfügen-Button in der Menüleiste, um den Kopiermodus zu aktivieren.",
                        BulletPoints = new List<string>
                        {
                            "Der Button zeigt 'Kopiermodus (aktiv)', wenn aktiviert",
                            "Die aktuelle Zelle wird farblich hervorgehoben",
                            "Tab-Wechsel ist während des Kopiermodus gesperrt",
                            "ESC oder erneutes Drücken von F4 beendet den Modus"
                        },
                        InfoPanel = "Der Kopiermodus ist perfekt, um gleiche Angebotszuweisungen schnell auf mehrere Kinder zu übertragen."
                    },
                    new HelpSection
                    {
                        Header = "Angebote kopieren und einfügen",
                        Content = "Wählen Sie eine Zelle mit den gewünschten Angeboten aus und aktivieren Sie den Kopiermodus.",
                        BulletPoints = new List<string>
                        {
                            "Klicken Sie auf die Zelle mit den zu kopierenden Angeboten",
                            "Drücken Sie F4 oder klicken Sie auf Kopieren/Einfügen",
                            "Klicken Sie auf die gewünschten Felder (mehrere möglich)",
                            "Die Angebote werden sofort eingefügt",
                            "Drücken Sie ESC zum Beenden"
                        },
                        InfoPanel = "Sie können nacheinander mehrere Felder anklicken - die Angebote werden automatisch eingefügt."
                    },
                    new HelpSection
                    {
                        Header = "Erweiterte Kopierfunktionen",
                        Content = "Der Kopiermodus bietet intelligente Funktionen für effizientes Arbeiten.",
                        BulletPoints = new List<string>
                        {
                            "Strg+Enter: Einfügen und Kopiermodus beenden",
                            "Automatische Erkennung von Terminkonflikten",
                            "Rückgängig-Funktion bleibt verfügbar",
                            "Schutz vor gleichzeitigen Änderungen mehrerer Benutzer"
                        },
                        InfoPanel = "Diese Methode ist besonders effizient für Lehrkräfte, die allen Kindern die gleichen Grundangebote zuweisen möchten."
                    }
                }
            };

            // Thema: Ansichten und Navigation
            _contents["students-views"] = new HelpContent
            {
                Key = "students-views",
                Title = "Ansichten und Navigation - Überblick behalten",
                Category = "Kinder",
                Keywords = new List<string> { "ansicht", "navigation", "tabelle", "anzeige", "spalten", "zeilen", "zoom" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // For "zoom", the keyword gives 2.0 and the bullet "Zoom-Funktion…" gives
                        // 0.8, totalling 2.8. No header or content contains the term, so the
                        // preview falls back to this section's Content. MatchedTerms still lists
                        // "zoom", because GetMatchedTerms includes the keywords.
                        Header = "Hauptansicht verstehen",
                        Content = "Die Kinder-Hauptansicht zeigt alle wichtigen Informationen in übersichtlicher Tabellenform.",
                        BulletPoints = new List<string>
                        {
                            "Linke Spalte: Kinderdaten (Name, Klasse, Status)",
                            "Mittlere Spalten: Wochentage (Mo-Fr) mit Angebotszuweisungen",
                            "Farbcodierung nach Angebotstypen",
                            "Scrollbare Ansicht bei vielen Kindern",
                            "Zoom-Funktion für bessere Lesbarkeit"
                        },
                        InfoPanel = "Die Farbcodierung entspricht den Angebotstypen: Grün=AG, Blau=Betreuung, Orange=Lernzeit, Rot=Mittagessen."
                    },
                    new HelpSection
                    {
                        Header = "Spalten und Anzeige anpassen",
                        Content = "Passen Sie die Anzeige an Ihre Bedürfnisse an.",
                        BulletPoints = new List<string>
                        {
                            "Spaltenbreite durch Ziehen an den Rändern anpassen",
                            "Sortierung durch Klick auf Spaltenüberschriften",
                            "Vergrößern/Verkleinern über Strg + Mausrad",
                            "Vollbild-Modus für maximalen Überblick",
                            "Automatische Anpassung an Bildschirmgröße"
                        },
                        InfoPanel = "Bei vielen Kindern nutzen Sie die Vergrößerung, um mehr Einträge gleichzeitig zu sehen."
                    },
                    new HelpSection
                    {
                        Header = "Navigation und Auswahl",
                        Content = "Schnelle Navigation durch viele Einträge.",
                        BulletPoints = new List<string>
                        {
                            "Pfeiltasten zum Bewegen zwischen den Feldern",
                            "Strg+Klick für Mehrfachauswahl",
                            "Shift+Klick für Bereichsauswahl",
                            "Tab-Taste für Bewegung nach rechts",
                            "Enter-Taste für Bewegung nach unten"
                        },
                        InfoPanel = "Tastenkombinationen beschleunigen die Arbeit erheblich - nutzen Sie sie für schnellere Bearbeitung."
                    }
                }
            };

            // Thema: Suchen und Filtern
            _contents["students-search"] = new HelpContent
            {
                Key = "students-search",
                Title = "Suchen & Filtern - Kinder gezielt finden",
                Category = "Kinder",
                Keywords = new List<string> { "suchen", "search", "filter", "finden", "name", "klasse", "anzeige" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // The keyword "search" is the only English word in this list. The query
                        // "search" scores 2.0 from it alone, because the dictionary key
                        // "students-search" is not part of any text that is searched.
                        Header = "Suchfunktion nutzen",
                        Content = "Finden Sie schnell bestimmte Kinder über die integrierte Suchfunktion.",
                        BulletPoints = new List<string>
                        {
                            "Suchfeld in der Symbolleiste nutzen",
                            "Suche nach Namen (Vor- oder Nachname)",
                            "Suche nach Klassennamen",
                            "Sofortiges Filtern während der Eingabe",
                            "Leeren Sie das Suchfeld, um alle Kinder wieder anzuzeigen"
                        },
                        InfoPanel = "Die Suche filtert sofort während der Eingabe - Sie müssen nicht Enter drücken."
                    },
                    new HelpSection
                    {
                        Header = "Erweiterte Filtermöglichkeiten",
                        Content = "Nutzen Sie verschiedene Filter-Optionen für gezielte Anzeigen.",
                        BulletPoints = new List<string>
                        {
                            "Filter nach Klassen über das Auswahlmenü",
                            "Status-Filter (Aktiv, Abgang, etc.)",
                            "Kombinierte Filter für spezifische Auswahl",
                            "Filter bleiben aktiv bis zur manuellen Aufhebung",
                            "Filter-Status wird in der Statusleiste angezeigt"
                        },
                        InfoPanel = "Kombinieren Sie verschiedene Filter für sehr spezifische Auswertungen."
                    },
                    new HelpSection
                    {
                        Header = "Filter zurücksetzen",
                        Content = "Entfernen Sie Filter, um wieder alle Daten zu sehen.",
                        BulletPoints = new List<string>
                        {
                            "Suchfeld leeren für Namens-/Textfilter",
                            "Dropdown-Filter auf 'Alle' setzen",
                            "'Filter zurücksetzen' Button nutzen",
                            "Statusleiste zeigt aktive Filter an",
                            "F5 aktualisiert die komplette Anzeige"
                        },
                        InfoPanel = "Nutzen Sie F5 für eine komplette Aktualisierung der Ansicht, wenn Filter nicht korrekt funktionieren."
                    }
                }
            };

            // Thema: Massenoperationen
            _contents["students-bulk"] = new HelpContent
            {
                Key = "students-bulk",
                Title = "Massenoperationen - Effizient mit vielen Kindern arbeiten",
                Category = "Kinder",
                Keywords = new List<string> { "massenoperation", "bulk", "mehrere", "auswahl", "alle", "klasse", "gruppierung" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // Containment runs one way: the text must contain the term. Query
                        // "massenoperation" hits the title (3.0), the keyword (2.0), the second
                        // header (1.5) and two contents (2.0), giving 8.5. Query
                        // "massenoperationen" scores only 6.5, because the shorter keyword
                        // "massenoperation" does not contain the longer term.
                        Header = "Mehrere Kinder auswählen",
                        Content = "Verschiedene Methoden zur Auswahl mehrerer Kinder für Massenoperationen.",
                        BulletPoints = new List<string>
                        {
                            "Strg+Klick: Einzelne Kinder zur Auswahl hinzufügen",
                            "Shift+Klick: Bereich zwischen zwei Kindern auswählen",
                            "Strg+A: Alle sichtbaren Kinder auswählen",
                            "Klassenfilter + Auswahl: Alle Kinder einer Klasse",
                            "Visuelle Hervorhebung ausgewählter Kinder"
                        },
                        InfoPanel = "Die Auswahl bleibt aktiv, bis Sie sie aufheben oder eine andere Operation durchführen."
                    },
                    new HelpSection
                    {
                        Header = "Massenoperationen durchführen",
                        Content = "Führen Sie Operationen auf alle ausgewählten Kinder gleichzeitig aus.",
                        BulletPoints = new List<string>
                        {
                            "Angebote ersetzen für alle ausgewählten Kinder",
                            "Status ändern (z.B. alle auf 'Abgang' setzen)",
                            "Klassenzuordnung ändern",
                            "Massenexport ausgewählter Datensätze",
                            "Drucken von Listen für ausgewählte Kinder"
                        },
                        InfoPanel = "Massenoperationen sparen enorm Zeit bei wiederkehrenden Aufgaben wie Schuljahreswechseln."
                    },
                    new HelpSection
                    {
                        Header = "Vorsichtsmaßnahmen",
                        Content = "Wichtige Hinweise für sichere Massenoperationen.",
                        BulletPoints = new List<string>
                        {
                            "Immer Auswahl vor Operation überprüfen",
                            "Bei kritischen Operationen vorher Backup erstellen",
                            "Undo-Funktion steht zur Verfügung",
                            "Schritt-für-Schritt bei unsicheren Operationen",
                            "Testlauf mit wenigen Kindern durchführen"
                        },
                        InfoPanel = "Vorsichtsmaßnahmen können helfen, ungewollte Änderungen zu vermeiden."
                    }
                }
            };

            // Thema: Tastenkürzel
            _contents["students-shortcuts"] = new HelpContent
            {
                Key = "students-shortcuts",
                Title = "Tastenkürzel - Schneller arbeiten mit der Tastatur",
                Category = "Kinder",
                Keywords = new List<string> { "tastatur", "shortcuts", "hotkeys", "schnell", "effizienz", "f4", "strg", "alt" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // For "f4", this topic gets 2.0 from its keyword and 0.8 each from "F4:
                        // Copy/Paste-Modus…" and "Alt+F4: …", totalling 3.6. It therefore ranks
                        // below students-copypaste (4.6). "F5" bullets do not count, since "f5"
                        // does not contain "f4".
                        Header = "Wichtigste Tastenkürzel",
                        Content = "Die am häufigsten verwendeten Tastenkombinationen für effizientes Arbeiten.",
                        BulletPoints = new List<string>
                        {
                            "F4: Copy/Paste-Modus aktivieren/deaktivieren",
                            "ESC: Copy/Paste-Modus beenden",
                            "Strg+S: Speichern",
                            "Strg+Z: Rückgängig (Undo)",
                            "Strg+Y: Wiederholen (Redo)"
                        },
                        InfoPanel = "F4 ist das wichtigste Tastenkürzel - es aktiviert den effizienten Copy/Paste-Modus."
                    },
                    new HelpSection
                    {
                        Header = "Navigation-Tastenkürzel",
                        Content = "Schnelle Navigation durch die Kinder-Ansicht ohne Maus.",
                        BulletPoints = new List<string>
                        {
                            "Pfeiltasten: Navigation zwischen Zellen",
                            "Tab: Zum nächsten Feld (nach rechts)",
                            "Shift+Tab: Zum vorherigen Feld",
                            "Enter: Zur nächsten Zeile",
                            "Strg+Pos1: Zum ersten Feld springen"
                        },
                        InfoPanel = "Tastatur-Navigation ermöglicht das Bewegen ohne Maus."
                    },
                    new HelpSection
                    {
                        Header = "Auswahl-Tastenkürzel",
                        Content = "Effiziente Auswahl von Kindern und Bereichen.",
                        BulletPoints = new List<string>
                        {
                            "Strg+Klick: Einzelauswahl hinzufügen",
                            "Shift+Klick: Bereichsauswahl",
                            "Strg+A: Alle auswählen",
                            "Strg+D: Auswahl aufheben",
                            "F5: Ansicht aktualisieren"
                        },
                        InfoPanel = "Kombinieren Sie Maus- und Tastatur-Auswahl für optimale Effizienz."
                    },
                    new HelpSection
                    {
                        Header = "Erweiterte Funktions-Tastenkürzel",
                        Content = "Tastenkürzel für spezielle Funktionen und Dialoge.",
                        BulletPoints = new List<string>
                        {
                            "F1: Hilfe öffnen",
                            "F3: Suche aktivieren",
                            "Alt+F4: Anwendung beenden",
                            "Strg+F: Erweiterte Suche",
                            "Strg+P: Drucken-Dialog"
                        },
                        InfoPanel = "F1 öffnet das Hilfesystem."
                    }
                }
            };

            // Thema: Import und Export
            _contents["students-import-export"] = new HelpContent
            {
                Key = "students-import-export",
                Title = "Import/Export - Daten austauschen und übertragen",
                Category = "Kinder",
                Keywords = new List<string> { "import", "export", "excel", "csv", "daten", "übertragen", "datenaustausch" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // For "csv", only the keyword matches, so this topic scores 2.0.
                        // teachers-import-export also gets a bullet hit ("CSV-Export…") and scores
                        // 2.8, so it is listed first.
                        Header = "Kinder-Daten importieren",
                        Content = "Übernehmen Sie Kinderdaten aus anderen Programmen in den Ganztagsplaner.",
                        BulletPoints = new List<string>
                        {
                            "Übernahme aus Excel-Dateien (.xlsx, .xls)",
                            "Übernahme aus Text-Dateien mit einstellbaren Trennzeichen",
                            "Zuordnung von Spalten zu den entsprechenden Datenfeldern",
                            "Vorschau vor dem finalen Import",
                            "Fehlerbehandlung bei ungültigen Daten"
                        },
                        InfoPanel = "Die Datenübernahme ermöglicht das Einlesen von Daten aus anderen Dateien."
                    },
                    new HelpSection
                    {
                        Header = "Daten ausgeben für Listen",
                        Content = "Geben Sie Kinderdaten für die Verwendung in anderen Programmen oder für Berichte aus.",
                        BulletPoints = new List<string>
                        {
                            "Ausgabe als Excel-Datei für Tabellenkalkulation",
                            "Ausgabe als Text-Datei für andere Programme",
                            "Auswahl der zu exportierenden Spalten",
                            "Aktive Filter werden bei der Ausgabe berücksichtigt",
                            "Angebotszuweisungen können mit exportiert werden"
                        },
                        InfoPanel = "Nutzen Sie Filter vor der Ausgabe, um nur benötigte Daten auszugeben."
                    },
                    new HelpSection
                    {
                        Header = "Übernahme-Formate und Vorlagen",
                        Content = "Unterstützte Dateiformate und Vorlagen für die optimale Datenübernahme.",
                        BulletPoints = new List<string>
                        {
                            "Excel-Vorlagen im Vorlagen-Bereich verfügbar",
                            "Spalten-Zuordnung für flexible Anordnung",
                            "Pflichtfelder: Vorname, Nachname, Klasse",
                            "Optionale Felder: Status, Bemerkungen, etc.",
                            "Beispieldaten in den Vorlagen enthalten"
                        },
                        InfoPanel = "Verwenden Sie die bereitgestellten Vorlagen, um Probleme bei der Datenübernahme zu vermeiden."
                    },
                    new HelpSection
                    {
                        Header = "Häufige Probleme bei der Datenübernahme lösen",
                        Content = "Lösungen für typische Probleme bei der Datenübernahme.",
                        BulletPoints = new List<string>
                        {
                            "Umlaute: UTF-8 Kodierung verwenden",
                            "Leere Zeilen werden automatisch übersprungen",
                            "Duplikate werden erkannt und gemeldet",
                            "Klassennamen müssen exakt übereinstimmen",
                            "Datumsformate werden automatisch erkannt"
                        },
                        InfoPanel = "Probleme können durch ungültige Daten oder fehlende Klassen entstehen."
                    }
                }
            };

            // Thema: Drucken und Listen
            _contents["students-printing"] = new HelpContent
            {
                Key = "students-printing",
                Title = "Drucken & Listen - Übersichten erstellen und ausdrucken",
                Category = "Kinder",
                Keywords = new List<string> { "drucken", "listen", "übersicht", "klassenliste", "laufkarte", "berichte", "pdf" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // For "pdf", the keyword gives 2.0 and the bullet "PDF-Export für digitale
                        // Verteilung möglich" gives 0.8, totalling 2.8. No header or content
                        // mentions PDF, so the preview is this first section's Content.
                        Header = "Klassenlisten drucken",
                        Content = "Erstellen Sie übersichtliche Klassenlisten für verschiedene Zwecke.",
                        BulletPoints = new List<string>
                        {
                            "Klicken Sie auf 'Drucken' → 'Klassenliste'",
                            "Wählen Sie die gewünschten Klassen aus",
                            "Optional: Mit oder ohne Angebotszuweisungen",
                            "Vorschau vor dem finalen Druck",
                            "PDF-Export für digitale Verteilung möglich"
                        },
                        InfoPanel = "Klassenlisten enthalten die Grunddaten und optional die Angebotszuweisungen."
                    },
                    new HelpSection
                    {
                        Header = "Laufkarten erstellen",
                        Content = "Generieren Sie individuelle Laufkarten für einzelne Kinder.",
                        BulletPoints = new List<string>
                        {
                            "Wählen Sie ein oder mehrere Kinder aus",
                            "Klicken Sie auf 'Laufkarte drucken'",
                            "Laufkarte zeigt alle Angebote der Woche",
                            "Mit Räumen und Zeiten (falls hinterlegt)",
                            "Ideal zum Aushändigen an die Kinder"
                        },
                        InfoPanel = "Laufkarten zeigen die Angebote eines Kindes für die ganze Woche."
                    },
                    new HelpSection
                    {
                        Header = "Anwesenheitslisten",
                        Content = "Drucken Sie Listen für die tägliche Anwesenheitskontrolle.",
                        BulletPoints = new List<string>
                        {
                            "Nach Angeboten gruppierte Listen",
                            "Nach Wochentagen sortiert",
                            "Mit Unterschriftenspalten",
                            "Automatische Seitennummerierung",
                            "Datum und Schulstempel-Platz"
                        },
                        InfoPanel = "Anwesenheitslisten enthalten Spalten für Unterschriften zur Anwesenheitskontrolle."
                    },
                    new HelpSection
                    {
                        Header = "Druckeinstellungen anpassen",
                        Content = "Passen Sie die Druckausgabe an Ihre Bedürfnisse an.",
                        BulletPoints = new List<string>
                        {
                            "Schriftgröße für bessere Lesbarkeit",
                            "Logo der Schule einfügen",
                            "Zusätzliche Informationen ein-/ausblenden",
                            "Querformat für breitere Listen",
                            "Randabstände für Lochung anpassen"
                        },
                        InfoPanel = "Druckoptionen können an die eigenen Bedürfnisse angepasst werden."
                    }
                }
            };

            // Thema: Undo/Redo
            _contents["students-undo"] = new HelpContent
            {
                Key = "students-undo",
                Title = "Undo/Redo - Änderungen rückgängig machen",
                Category = "Kinder",
                Keywords = new List<string> { "undo", "redo", "rückgängig", "wiederherstellen", "strg+z", "strg+y", "fehler", "korrektur" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // The query "strg+z" stays one term and scores 2.8 here: 2.0 from the
                        // keyword and 0.8 from the bullet "Strg+Z: Letzte Aktion…".
                        // students-shortcuts gets only 0.8, from its bullet, because its keyword
                        // "strg" does not contain "strg+z".
                        Header = "Änderungen rückgängig machen",
                        Content = "Die Rückgängig-Funktion schützt vor versehentlichen Änderungen und ermöglicht einfache Korrekturen.",
                        BulletPoints = new List<string>
                        {
                            "Strg+Z: Letzte Aktion rückgängig machen",
                            "Undo-Button in der Toolbar",
                            "Bis zu 50 Aktionen können rückgängig gemacht werden",
                            "Jede Änderung wird einzeln erfasst",
                            "Funktioniert für alle Angebotszuweisungen"
                        },
                        InfoPanel = "Die Rückgängig-Funktion funktioniert nur während der aktuellen Arbeitssitzung - nach dem Neustart sind die Informationen weg."
                    },
                    new HelpSection
                    {
                        Header = "Änderungen wiederholen",
                        Content = "Mit Redo können Sie rückgängig gemachte Aktionen wiederherstellen.",
                        BulletPoints = new List<string>
                        {
                            "Strg+Y: Rückgängig gemachte Aktion wiederholen",
                            "Redo-Button in der Toolbar",
                            "Nur nach vorherigem Undo verfügbar",
                            "Gleiche Anzahl Schritte wie Undo möglich",
                            "Besonders nützlich bei versehentlichem Undo"
                        },
                        InfoPanel = "Redo ist nur verfügbar, wenn Sie zuvor Undo verwendet haben."
                    },
                    new HelpSection
                    {
                        Header = "Was wird erfasst",
                        Content = "Nicht alle Aktionen können rückgängig gemacht werden - hier die Details.",
                        BulletPoints = new List<string>
                        {
                            "✅ Angebotszuweisungen hinzufügen/entfernen",
                            "✅ Copy/Paste-Operationen",
                            "✅ Einzelne Zellenänderungen",
                            "❌ Stammdaten-Änderungen (Name, Klasse)",
                            "❌ Import/Export-Operationen"
                        },
                        InfoPanel = "Für Stammdaten-Änderungen nutzen Sie die Datensicherung als Schutz vor größeren Fehlern."
                    },
                    new HelpSection
                    {
                        Header = "Tipps für effizientes Arbeiten",
                        Content = "So nutzen Sie Undo/Redo optimal in Ihrem Arbeitsablauf.",
                        BulletPoints = new List<string>
                        {
                            "Die Rückgängig-Funktion bietet Schutz vor Fehlern",
                            "Bei größeren Änderungen: Zwischen-Speichern mit Strg+S",
                            "Rückgängig-Liste bleibt beim Speichern erhalten",
                            "Nutzen Sie Copy/Paste für reversible Massenänderungen",
                            "Im Zweifel: Backup vor großen Aktionen erstellen"
                        },
                        InfoPanel = "Die Rückgängig-Funktion kann versehentliche Änderungen korrigieren."
                    }
                }
            };

            // Thema: Erweiterte Angebotsverwaltung
            _contents["students-advanced-offerings"] = new HelpContent
            {
                Key = "students-advanced-offerings",
                Title = "Erweiterte Angebotsverwaltung - Profi-Tipps",
                Category = "Kinder",
                Keywords = new List<string> { "angebote", "erweitert", "profi", "tipps", "verwalten", "zuweisen", "effizient" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // For "ersetzen", the second header gives 1.5, its Content
                        // ("Ersetzen-Funktion") 1.0, and two bullets 0.8 each, totalling 4.1. "zu
                        // ersetzende" counts because "ersetzende" contains "ersetzen".
                        Header = "Angebote direkt zuweisen",
                        Content = "Klicken Sie direkt in eine Angebots-Zelle, um schnell Angebote zuzuweisen oder zu entfernen.",
                        BulletPoints = new List<string>
                        {
                            "Klick in leere Zelle: Angebot auswählen und zuweisen",
                            "Klick in belegte Zelle: Angebote bearbeiten oder entfernen",
                            "Mehrfach-Angebote: Mehrere Angebote pro Tag möglich",
                            "Farb-Codierung: Verschiedene Angebotstypen in unterschiedlichen Farben"
                        },
                        InfoPanel = "Die Farben entsprechen den Angebotstypen: Grün=AG, Blau=Betreuung, Orange=Lernzeit, Rot=Mittagessen."
                    },
                    new HelpSection
                    {
                        Header = "Angebote ersetzen",
                        Content = "Verwenden Sie die Ersetzen-Funktion für klassenweite Angebotswechsel.",
                        BulletPoints = new List<string>
                        {
                            "Wählen Sie mehrere Kinder aus (Strg+Klick oder Klassen-Filter)",
                            "Klicken Sie auf 'Angebote ersetzen' in der Ribbon-Leiste",
                            "Wählen Sie das zu ersetzende und das neue Angebot",
                            "Alle ausgewählten Kinder werden gleichzeitig geändert"
                        }
                    },
                    new HelpSection
                    {
                        Header = "Angebots-Konflikte vermeiden",
                        Content = "Das System hilft dabei, Überbelgungen und Konflikte zu vermeiden.",
                        BulletPoints = new List<string>
                        {
                            "Warnungen bei Kapazitätsüberschreitungen",
                            "Automatische Duplikatserkennung beim Copy/Paste",
                            "Farbliche Hervorhebung problematischer Zuweisungen",
                            "Übersicht über Angebotsbelegungen im Berichte-Bereich"
                        },
                        InfoPanel = "Prüfen Sie regelmäßig den Berichte-Bereich für Übersichten über Angebotsbelegungen und mögliche Konflikte."
                    }
                }
            };
            
            // Thema: Schnellfilter
            _contents["students-quick-filters"] = new HelpContent
            {
                Key = "students-quick-filters",
                Title = "Schnellfilter - Kinder gezielt finden und anzeigen",
                Category = "Kinder",
                Keywords = new List<string> { "schnellfilter", "filter", "suchen", "anzeigen", "ganztag", "angebote", "tage", "auswahl" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // Bullets add up. For "ganztag", the keyword gives 2.0, the header
                        // "Ganztags-Filter" 1.5 and its Content 1.0, and each of the five short
                        // bullets below it 0.8, giving 8.5 even though the title does not match.
                        Header = "Schnellfilter aktivieren",
                        Content = "Nutzen Sie die Schnellfilter-Funktion, um schnell bestimmte Kinder-Gruppen anzuzeigen.",
                        BulletPoints = new List<string>
                        {
                            "Klicken Sie auf 'Schnellfilter' in der Ribbon-Leiste",
                            "Wählen Sie einen der vordefinierten Filter aus",
                            "Die Anzeige wird sofort entsprechend gefiltert",
                            "Filter können durch erneute Auswahl deaktiviert werden"
                        },
                        InfoPanel = "Schnellfilter reduzieren die angezeigten Kinder nach bestimmten Kriterien."
                    },
                    new HelpSection
                    {
                        Header = "Ganztags-Filter",
                        Content = "Filtern Sie Kinder nach ihrer Ganztagsteilnahme.",
                        BulletPoints = new List<string>
                        {
                            "Mindestens 1 Tag im Ganztag",
                            "Mindestens 2 Tage im Ganztag",
                            "Mindestens 3 Tage im Ganztag",
                            "Mindestens 4 Tage im Ganztag",
                            "Alle Tage im Ganztag"
                        },
                        InfoPanel = "Diese Filter zeigen Kinder nach ihrer Anzahl an Ganztagstagen."
                    },
                    new HelpSection
                    {
                        Header = "Angebots-Filter",
                        Content = "Finden Sie Kinder basierend auf ihren Angebotszuweisungen.",
                        BulletPoints = new List<string>
                        {
                            "Kinder nach einem spezifischen Angebot filtern",
                            "Kinder nach mehreren Angeboten filtern",
                            "Kinder mit Angeboten an jedem Tag",
                            "Kinder mit Angeboten an mindestens einem Tag"
                        },
                        InfoPanel = "Angebots-Filter zeigen nur Kinder mit bestimmten Angebotszuweisungen."
                    },
                    new HelpSection
                    {
                        Header = "Filter kombinieren und verwalten",
                        Content = "Arbeiten Sie effizient mit mehreren Filtern und deren Verwaltung.",
                        BulletPoints = new List<string>
                        {
                            "Filter können nacheinander angewendet werden",
                            "Über das Filter-Symbol sehen Sie aktive Filter",
                            "Klicken Sie erneut auf den gleichen Filter zum Deaktivieren",
                            "Alle Filter zurücksetzen über das Standard-Filter-Menü"
                        },
                        InfoPanel = "Filter können kombiniert werden, um die Anzeige weiter einzuschränken."
                    }
                }
            };

            // Thema: Schuljahreswechsel
            _contents["students-school-year"] = new HelpContent
            {
                Key = "students-school-year",
                Title = "Schuljahreswechsel - Daten für neues Schuljahr vorbereiten",
                Category = "Kinder",
                Keywords = new List<string> { "schuljahr", "jahreswechsel", "schuljahreswechsel", "neues jahr", "klassen", "versetzen", "aufsteigen", "abgang", "zugang" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // With eight sections, this is the longest topic. For "abgang", the
                        // keyword gives 2.0 and the bullet "…(Abgang)" 0.8, totalling 2.8. The
                        // InfoPanel word "Abgänger" is not searched. No header or content matches,
                        // so the preview is this first section's Content.
                        Header = "Sicherheitsabfrage verstehen",
                        Content = "Der Schuljahreswechsel zeigt eine wichtige Sicherheitsabfrage mit Warnungen und Optionen.",
                        BulletPoints = new List<string>
                        {
                            "Warnung: Alle Angebotszuweisungen werden vollständig geleert",
                            "Automatische Datensicherung 'Schuljahreswechsel_[Datum]'",
                            "Checkbox: Klassenwechsel durchführen (optional)",
                            "Bestätigung erforderlich für Fortführung",
                            "Vorgang ist nicht rückgängig machbar"
                        },
                        InfoPanel = "WICHTIG: Alle zugewiesenen Angebote werden unwiderruflich entfernt! Dies ergibt nur bei einem echten Schuljahreswechsel Sinn."
                    },
                    new HelpSection
                    {
                        Header = "Vor dem Schuljahreswechsel beachten",
                        Content = "Wichtige Hinweise vor der Durchführung des automatischen Schuljahreswechsels.",
                        BulletPoints = new List<string>
                        {
                            "Der Schuljahreswechsel erstellt automatisch ein Backup",
                            "Alle Angebotszuweisungen werden automatisch geleert",
                            "Optional können Klassenwechsel durchgeführt werden",
                            "Der Vorgang dauert nur wenige Sekunden",
                            "Alle Änderungen sind sofort wirksam"
                        },
                        InfoPanel = "Der Schuljahreswechsel ist ein automatischer Vorgang, der sehr schnell abläuft."
                    },
                    new HelpSection
                    {
                        Header = "Automatisches Klassenaufsteigen",
                        Content = "Das System kann Kinder automatisch in die nächsthöhere Klasse versetzen.",
                        BulletPoints = new List<string>
                        {
                            "1a → 2a, 1b → 2b, 2a → 3a, etc.",
                            "Logik: Klassenstufe wird um 1 erhöht, Klassenbezeichnung bleibt",
                            "Nur wenn die Zielklasse bereits existiert",
                            "Angebotszuweisungen bleiben zunächst erhalten"
                        }
                    },
                    new HelpSection
                    {
                        Header = "Individuelle Klassenzuweisungen",
                        Content = "Für spezielle Fälle können Sie manuelle Anpassungen vornehmen.",
                        BulletPoints = new List<string>
                        {
                            "Sitzenbleiber: Kind bleibt in derselben Klassenstufe",
                            "Klassenwechsel: Kind wechselt von 'a' nach 'b' oder umgekehrt",
                            "Schulwechsel: Kind verlässt die Schule (Abgang)",
                            "Neue Schüler: Zugänge in bestehende Klassen"
                        },
                        InfoPanel = "Markieren Sie Abgänger vor dem Schuljahreswechsel, damit sie nicht automatisch versetzt werden."
                    },
                    new HelpSection
                    {
                        Header = "Angebote nach Schuljahreswechsel",
                        Content = "Nach dem Klassenaufstieg müssen die Angebotszuweisungen überprüft und angepasst werden.",
                        BulletPoints = new List<string>
                        {
                            "Alte Angebotszuweisungen bleiben zunächst bestehen",
                            "Prüfen Sie, ob die Angebote für die neue Klassenstufe geeignet sind",
                            "Nutzen Sie Copy/Paste für klassenweise Neuzuweisungen",
                            "Entfernen Sie nicht mehr passende Angebote"
                        }
                    },
                    new HelpSection
                    {
                        Header = "Schuljahreswechsel durchführen",
                        Content = "So führen Sie den automatischen Schuljahreswechsel durch.",
                        BulletPoints = new List<string>
                        {
                            "1. Klicken Sie auf 'Schuljahreswechsel' in der Menüleiste",
                            "2. Lesen Sie die Sicherheitsabfrage aufmerksam",
                            "3. Entscheiden Sie über die Klassenwechsel-Option",
                            "4. Bestätigen Sie mit 'Ja, fortfahren'",
                            "5. Warten Sie, bis der Vorgang abgeschlossen ist"
                        },
                        InfoPanel = "Der automatische Vorgang dauert nur wenige Sekunden und erstellt automatisch eine Datensicherung."
                    },
                    new HelpSection
                    {
                        Header = "Nach dem Schuljahreswechsel",
                        Content = "Was nach dem automatischen Schuljahreswechsel zu tun ist.",
                        BulletPoints = new List<string>
                        {
                            "Alle Angebotszuweisungen sind geleert",
                            "Klassenwechsel wurden durchgeführt (falls aktiviert)",
                            "Automatisches Backup wurde erstellt",
                            "Neue Angebotszuweisungen können vorgenommen werden"
                        }
                    },
                    new HelpSection
                    {
                        Header = "Ergebnis des Schuljahreswechsels",
                        Content = "Was der automatische Schuljahreswechsel bewirkt hat.",
                        BulletPoints = new List<string>
                        {
                            "Alle Angebotszuweisungen wurden entfernt",
                            "Automatische Datensicherung wurde erstellt",
                            "Klassenwechsel wurden durchgeführt (falls aktiviert)",
                            "Das System ist bereit für neue Angebotszuweisungen"
                        },
                        InfoPanel = "Der Schuljahreswechsel entfernt alle Angebotszuweisungen und führt optional Klassenwechsel durch."
                    }
                }
            };

            // Thema: Angebote ersetzen
            _contents["students-replace-offerings"] = new HelpContent
            {
                Key = "students-replace-offerings",
                Title = "Angebote ersetzen - Systematisch Angebote austauschen",
                Category = "Kinder",
                Keywords = new List<string> { "angebote", "ersetzen", "austauschen", "ändern", "klasse", "name", "löschen", "vorschau" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // For "löschen", the keyword gives 2.0, the header "Nur löschen (ohne
                        // Ersetzung)" 1.5, and three bullets containing "Nur löschen" 0.8 each,
                        // totalling 5.9. The preview comes from the first section whose header or
                        // content matches, here the fifth.
                        Header = "Angebote ersetzen starten",
                        Content = "Die Angebote-ersetzen-Funktion ermöglicht systematischen Austausch von Angeboten.",
                        BulletPoints = new List<string>
                        {
                            "Wählen Sie ein Kind und einen Tag aus",
                            "Klicken Sie auf 'Angebote ersetzen' in der Ribbon-Leiste",
                            "Wählen Sie zwischen 'Nach Klasse' oder 'Nach Name'",
                            "Der entsprechende Dialog öffnet sich automatisch"
                        },
                        InfoPanel = "Diese Funktion tauscht ein Angebot gegen ein anderes aus oder entfernt es."
                    },
                    new HelpSection
                    {
                        Header = "Ersetzung nach Klasse",
                        Content = "Ersetzen Sie Angebote für alle Kinder einer bestimmten Klasse.",
                        BulletPoints = new List<string>
                        {
                            "Wählen Sie das zu ersetzende Quell-Angebot aus",
                            "Wählen Sie das neue Ziel-Angebot aus",
                            "Aktivieren Sie 'Nur Angebote des gleichen Typs' bei Bedarf",
                            "Wählen Sie die betroffenen Klassen aus der Liste",
                            "Bestätigen Sie alle Änderungen in der Vorschau"
                        },
                        InfoPanel = "Der Klassen-Modus wirkt auf alle ausgewählten Klassen."
                    },
                    new HelpSection
                    {
                        Header = "Ersetzung nach Name",
                        Content = "Ersetzen Sie Angebote für spezifisch ausgewählte Kinder.",
                        BulletPoints = new List<string>
                        {
                            "Definieren Sie Quell- und Ziel-Angebot",
                            "Wählen Sie einzelne Kinder aus der Liste",
                            "Nutzen Sie die Suchfunktion bei vielen Kindern",
                            "Überprüfen Sie die Auswahl in der Liste",
                            "Führen Sie die Ersetzung über die Vorschau aus"
                        },
                        InfoPanel = "Der Name-Modus wirkt nur auf die ausgewählten Kinder."
                    },
                    new HelpSection
                    {
                        Header = "Spezialoptionen nutzen",
                        Content = "Nutzen Sie die erweiterten Optionen für präzise Ersetzungen.",
                        BulletPoints = new List<string>
                        {
                            "'Nur Angebote des gleichen Typs anzeigen' - filtert Ziel-Angebote",
                            "'Nur löschen (nicht ersetzen)' - entfernt Angebote ohne Ersatz",
                            "Automatische Deaktivierung des Ziel-Feldes bei 'Nur löschen'",
                            "Typ-Einschränkung hilft bei strukturierten Ersetzungen"
                        },
                        InfoPanel = "Die Typ-Einschränkung zeigt nur Angebote des gleichen Typs (z.B. nur Mittagessen-Angebote)."
                    },
                    new HelpSection
                    {
                        Header = "Nur löschen (ohne Ersetzung)",
                        Content = "Entfernen Sie Angebote ohne ein neues Angebot zuzuweisen.",
                        BulletPoints = new List<string>
                        {
                            "Aktivieren Sie 'Nur löschen (nicht ersetzen)'",
                            "Das Ziel-Angebot wird automatisch deaktiviert",
                            "Wählen Sie die betroffenen Kinder oder Klassen",
                            "Das Quell-Angebot wird komplett entfernt",
                            "Kein neues Angebot wird zugewiesen"
                        },
                        InfoPanel = "Diese Option entfernt das Angebot ohne ein neues zuzuweisen."
                    },
                    new HelpSection
                    {
                        Header = "Vorschau und finale Kontrolle",
                        Content = "Kontrollieren Sie alle Änderungen vor der finalen Ausführung.",
                        BulletPoints = new List<string>
                        {
                            "Die Vorschau zeigt alle betroffenen Kinder im Detail",
                            "Einzelne Änderungen können noch ausgeschlossen werden",
                            "Zusammenfassung der geplanten Aktionen",
                            "Möglichkeit zum Abbrechen bis zur finalen Bestätigung",
                            "Ausführung mit detailliertem Fortschrittsbalken"
                        },
                        InfoPanel = "Die Vorschau zeigt alle geplanten Änderungen vor der Ausführung."
                    }
                }
            };
        }

        /// <summary>
        /// Registers the eight topics of category "Lehrkräfte", keyed with the "teachers-" prefix.
        /// Keys must not collide with those of other Add methods, since a later assignment would
        /// overwrite the earlier entry.
        /// </summary>
        private void AddTeachersContent()
        {
            // Thema: Lehrkräfte verwalten Grundlagen
            _contents["teachers-basics"] = new HelpContent
            {
                Key = "teachers-basics",
                Title = "Lehrkräfte verwalten - Grundlagen",
                Category = "Lehrkräfte",
                Keywords = new List<string> { "lehrkraft", "lehrkräfte", "erfassen", "neu", "bearbeiten", "personal" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // Umlauts do not fold: for "lehrkraft", the title "Lehrkräfte verwalten…"
                        // and the keyword "lehrkräfte" do not match. The score comes from the
                        // keyword "lehrkraft" (2.0), the three headers (4.5) and the three
                        // contents (3.0), giving 9.5.
                        Header = "Neue Lehrkraft erfassen",
                        Content = "Klicken Sie auf 'Neue Lehrkraft' oder verwenden Sie Strg+N, um eine neue Lehrkraft zu erfassen.",
                        BulletPoints = new List<string>
                        {
                            "Der Name ist ein Pflichtfeld",
                            "Zusatzinformationen können optional eingegeben werden",
                            "Lehrkräfte können später zu Angeboten zugeordnet werden"
                        }
                    },
                    new HelpSection
                    {
                        Header = "Lehrkraft bearbeiten",
                        Content = "Doppelklicken Sie auf eine Lehrkraft oder verwenden Sie Strg+E zum Bearbeiten.",
                        BulletPoints = new List<string>
                        {
                            "Name und Zusatzinformationen können geändert werden",
                            "Angebotszuordnungen bleiben erhalten",
                            "Änderungen werden automatisch gespeichert"
                        }
                    },
                    new HelpSection
                    {
                        Header = "Lehrkraft löschen",
                        Content = "Wählen Sie eine Lehrkraft aus und drücken Sie die Entf-Taste oder klicken Sie auf das Löschen-Symbol.",
                        BulletPoints = new List<string>
                        {
                            "Es erscheint eine Sicherheitsabfrage vor dem Löschen",
                            "Alle Angebotszuordnungen werden ebenfalls entfernt",
                            "Der Löschvorgang kann nicht rückgängig gemacht werden"
                        },
                        InfoPanel = "Seien Sie vorsichtig beim Löschen von Lehrkräften. Prüfen Sie vorher alle Angebotszuordnungen."
                    }
                }
            };

            // Thema: Lehrkräfte zu Angeboten zuordnen
            _contents["teachers-assignments"] = new HelpContent
            {
                Key = "teachers-assignments",
                Title = "Lehrkräfte zu Angeboten zuordnen",
                Category = "Lehrkräfte",
                Keywords = new List<string> { "zuordnung", "angebot", "lehrkraft", "verantwortung" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // For "dropdown", only the bullet "…Dropdown-Liste wählen" matches, so the
                        // topic is returned with score 0.8. Its MatchedTerms list is empty and its
                        // preview is this section's Content, because bullets are outside the text
                        // the helpers inspect.
                        Header = "Automatische Zuordnung",
                        Content = "Lehrkräfte werden automatisch zu Angeboten zugeordnet, wenn Sie beim Erstellen eines Angebots eine Lehrkraft auswählen.",
                        BulletPoints = new List<string>
                        {
                            "Im Angebot-Dialog können Sie eine Lehrkraft aus der Dropdown-Liste wählen",
                            "Eine Lehrkraft kann mehrere Angebote betreuen",
                            "Die Zuordnung wird sofort gespeichert"
                        },
                        InfoPanel = "Die Zuordnung von Lehrkräften zu Angeboten erfolgt im Angebote-Bereich, nicht im Lehrkräfte-Bereich."
                    }
                }
            };

            // Thema: Lehrkräfte-Berichte
            _contents["teachers-reports"] = new HelpContent
            {
                Key = "teachers-reports",
                Title = "Listen und Berichte für Lehrkräfte",
                Category = "Lehrkräfte",
                Keywords = new List<string> { "liste", "bericht", "drucken", "export", "pdf" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // For "liste", the title "Listen…" gives 3.0, the keyword 2.0, the header
                        // 1.5, the Content 1.0, and two bullets 0.8 each, totalling 9.1.
                        Header = "Lehrkräfte-Liste drucken",
                        Content = "Erstellen Sie eine übersichtliche Liste aller Lehrkräfte mit deren Zusatzinformationen.",
                        BulletPoints = new List<string>
                        {
                            "Klicken Sie auf 'Liste drucken' in der Ribbon-Leiste",
                            "Die Liste enthält Namen und Zusatzinformationen",
                            "Vorschau vor dem Drucken möglich"
                        }
                    }
                }
            };

            // Thema: Erweiterte Lehrkräfte-Verwaltung
            _contents["teachers-advanced"] = new HelpContent
            {
                Key = "teachers-advanced",
                Title = "Erweiterte Lehrkräfte-Verwaltung",
                Category = "Lehrkräfte",
                Keywords = new List<string> { "erweitert", "verwaltung", "lehrkraft", "personal", "organisation" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // For "personal", the keyword gives 2.0, the header "Personalorganisation"
                        // 1.5, and this Content ("Personals") 1.0, giving 4.5. teachers-basics
                        // also holds the keyword and gets 2.0.
                        Header = "Personalorganisation",
                        Content = "Nutzen Sie das Zusatzfeld für wichtige Informationen zur besseren Organisation Ihres Personals.",
                        BulletPoints = new List<string>
                        {
                            "Kontaktdaten im Zusatzfeld hinterlegen",
                            "Fachbereiche und Qualifikationen notieren",
                            "Arbeitszeiten oder Verfügbarkeiten vermerken",
                            "Externe Anbieter kennzeichnen"
                        },
                        InfoPanel = "Das Zusatzfeld ist ein Freitextfeld - nutzen Sie konsistente Formate für bessere Übersicht."
                    },
                    new HelpSection
                    {
                        Header = "Angebots-Übersicht",
                        Content = "Verschaffen Sie sich einen Überblick über die Angebotszuweisungen Ihrer Lehrkräfte.",
                        BulletPoints = new List<string>
                        {
                            "Wechseln Sie zum Angebote-Bereich für detaillierte Zuordnungen",
                            "Nutzen Sie die Berichte für Lehrkraft-Statistiken",
                            "Filterfunktionen helfen bei der Übersicht",
                            "Exportfunktionen für externe Auswertungen"
                        }
                    },
                    new HelpSection
                    {
                        Header = "Kapazitätsplanung",
                        Content = "Planen Sie die Arbeitsbelastung Ihrer Lehrkräfte strategisch.",
                        BulletPoints = new List<string>
                        {
                            "Übersicht über Angebote pro Lehrkraft in Berichten",
                            "Gleichmäßige Verteilung der Angebote anstreben",
                            "Fachspezifische Zuordnungen beachten",
                            "Reserven für Vertretungen einplanen"
                        },
                        InfoPanel = "Nutzen Sie die Berichte-Funktion für detaillierte Auslastungsanalysen Ihres Personals."
                    }
                }
            };

            // Thema: Lehrkräfte-Suche und Filter
            _contents["teachers-search"] = new HelpContent
            {
                Key = "teachers-search",
                Title = "Lehrkräfte suchen und filtern",
                Category = "Lehrkräfte",
                Keywords = new List<string> { "suchen", "filtern", "finden", "name", "schnell" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // For "name", the keyword gives 2.0 and the bullet "Geben Sie den Namen…"
                        // 0.8, because "namen" contains "name". The total is 2.8.
                        Header = "Schnellsuche verwenden",
                        Content = "Das Suchfeld ermöglicht die schnelle Suche nach Lehrkräften in der aktuellen Liste.",
                        BulletPoints = new List<string>
                        {
                            "Geben Sie den Namen oder Teile davon ein",
                            "Die Liste wird automatisch während der Eingabe gefiltert",
                            "Suche funktioniert auch in Zusatzinformationen",
                            "Leeren Sie das Suchfeld, um alle Lehrkräfte wieder anzuzeigen"
                        }
                    },
                    new HelpSection
                    {
                        Header = "Erweiterte Suchstrategien",
                        Content = "Nutzen Sie clever strukturierte Zusatzinformationen für effiziente Filterung.",
                        BulletPoints = new List<string>
                        {
                            "Verwenden Sie Kürzel für Fachbereiche (z.B. 'SPORT', 'MUSIK')",
                            "Kennzeichnen Sie externe Anbieter (z.B. 'EXT:')",
                            "Notieren Sie Wochentage für Verfügbarkeiten",
                            "Strukturierte Eingabe ermöglicht präzise Suche"
                        },
                        InfoPanel = "Einheitliche Formatierung der Zusatzfelder macht die Suche deutlich effizienter."
                    }
                }
            };

            // Thema: Lehrkräfte Import/Export
            _contents["teachers-import-export"] = new HelpContent
            {
                Key = "teachers-import-export",
                Title = "Import/Export - Lehrkraft-Daten übertragen",
                Category = "Lehrkräfte",
                Keywords = new List<string> { "import", "export", "übertragen", "excel", "csv", "daten" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // For "csv", the keyword gives 2.0 and the bullet "CSV-Export für andere
                        // Systeme" 0.8, totalling 2.8. This topic therefore ranks above
                        // students-import-export, which scores 2.0.
                        Header = "Lehrkraft-Daten exportieren",
                        Content = "Exportieren Sie Lehrkraft-Informationen für externe Nutzung.",
                        BulletPoints = new List<string>
                        {
                            "Excel-Export mit allen Grunddaten",
                            "CSV-Export für andere Systeme",
                            "Auswahl der zu exportierenden Spalten",
                            "Mit/ohne Angebotszuordnungen",
                            "Filter werden beim Export berücksichtigt"
                        },
                        InfoPanel = "Export-Listen sind ideal für Personalverwaltung und externe Berichte."
                    }
                }
            };

            // Thema: Angebotsverwaltung (Teachers-Context)
            _contents["teachers-offering-management"] = new HelpContent
            {
                Key = "teachers-offering-management",
                Title = "Angebotsverwaltung - Angebote aus Lehrkraft-Sicht verwalten",
                Category = "Lehrkräfte",
                Keywords = new List<string> { "angebot", "verwaltung", "lehrkraft", "betreuung", "verwaltung" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // The keyword "verwaltung" appears twice in this entry's list, and each
                        // copy is scored. "verwaltung" therefore earns 4.0 from keywords plus 3.0
                        // from the title, giving 7.0. The header and content, which say
                        // "verwalten", do not match.
                        Header = "Eigene Angebote verwalten",
                        Content = "Lehrkräfte können ihre zugeordneten Angebote einsehen und verwalten.",
                        BulletPoints = new List<string>
                        {
                            "Übersicht aller eigenen Angebote",
                            "Teilnehmerlisten pro Angebot",
                            "Anwesenheitskontrolle",
                            "Besonderheiten der Kinder beachten",
                            "Kommunikation mit Schulleitung"
                        },
                        InfoPanel = "Diese Funktion hilft Lehrkräften bei der Organisation ihrer Betreuungsaufgaben."
                    }
                }
            };

            // Thema: Lehrkräfte-Berichte (erweitert)
            _contents["teachers-reports-detailed"] = new HelpContent
            {
                Key = "teachers-reports-detailed",
                Title = "Detaillierte Berichte - Umfassende Auswertungen",
                Category = "Lehrkräfte",
                Keywords = new List<string> { "berichte", "detailliert", "auswertung", "statistik", "analyse" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // For "analyse", the keyword gives 2.0, the Content "…Analysen…" 1.0 and
                        // the bullet "Vergleichende Analysen" 0.8, totalling 3.8. The header
                        // "analysieren" does not contain "analyse".
                        Header = "Arbeitsbelastung analysieren",
                        Content = "Detaillierte Analysen zur Arbeitsverteilung und -belastung.",
                        BulletPoints = new List<string>
                        {
                            "Anzahl betreuter Kinder pro Lehrkraft",
                            "Stunden-Aufschlüsselung nach Angeboten",
                            "Vergleichende Analysen",
                            "Trends über Zeiträume",
                            "Planungsgrundlagen für Ressourcen"
                        },
                        InfoPanel = "Diese Berichte unterstützen faire Arbeitsverteilung und strategische Planung."
                    }
                }
            };
        }

        /// <summary>
        /// Registers the four topics of category "Klassen", keyed with the "classes-" prefix. Each
        /// has a single section, which is therefore also its preview whenever any header or content
        /// matches.
        /// </summary>
        private void AddClassesContent()
        {
            // Thema: Klassen erstellen
            _contents["classes-creation"] = new HelpContent
            {
                Key = "classes-creation",
                Title = "Klassen erstellen und verwalten",
                Category = "Klassen",
                Keywords = new List<string> { "klasse", "erstellen", "lehrkraft", "schüler", "zuordnung" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // For "1a", only the bullet "(z.B. '1a', '2b')" matches, giving 0.8.
                        // students-school-year also gets 0.8, from "1a → 2a…". Both come back with
                        // empty MatchedTerms lists.
                        Header = "Neue Klasse erstellen",
                        Content = "Verwenden Sie 'Neue Klasse', um eine neue Schulklasse anzulegen.",
                        BulletPoints = new List<string>
                        {
                            "Klassenname ist ein Pflichtfeld (z.B. '1a', '2b')",
                            "Optional kann eine Lehrkraft zugewiesen werden",
                            "Zusatzinformationen können hinterlegt werden"
                        }
                    }
                }
            };

            // Thema: Lehrkraft-Zuordnung bei Klassen
            _contents["classes-teachers"] = new HelpContent
            {
                Key = "classes-teachers",
                Title = "Klassenlehrkräfte - Zuordnung und Verwaltung",
                Category = "Klassen",
                Keywords = new List<string> { "klassenleitung", "lehrkraft", "zuordnung", "verwaltung", "klasse" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // A section's Content counts once per term however often the term appears.
                        // For "klasse", the title gives 3.0, two keywords 4.0, the header 1.5, the
                        // Content (two mentions) 1.0, and three bullets 2.4, totalling 11.9.
                        Header = "Lehrkraft einer Klasse zuordnen",
                        Content = "Ordnen Sie Klassenlehrkräfte zu den entsprechenden Klassen zu.",
                        BulletPoints = new List<string>
                        {
                            "Öffnen Sie die Klasse zur Bearbeitung",
                            "Wählen Sie eine Lehrkraft aus dem Dropdown",
                            "Eine Klasse kann nur eine Hauptlehrkraft haben",
                            "Lehrkräfte können mehreren Klassen zugeordnet werden",
                            "Zuordnung wird sofort gespeichert"
                        },
                        InfoPanel = "Die Zuordnung erleichtert Kommunikation und Verantwortlichkeiten."
                    }
                }
            };

            // Thema: Schülerverteilung
            _contents["classes-students"] = new HelpContent
            {
                Key = "classes-students",
                Title = "Schülerverteilung - Kinder in Klassen verwalten",
                Category = "Klassen",
                Keywords = new List<string> { "schüler", "kinder", "verteilung", "klasse", "zuordnung" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // For "verteilung", the title "Schülerverteilung…" gives 3.0, the keyword
                        // 2.0 and the bullet "…Klassenverteilung" 0.8, totalling 5.8. The
                        // InfoPanel mention is not counted.
                        Header = "Kinder zu Klassen zuordnen",
                        Content = "Verwalten Sie die Zuordnung von Kindern zu ihren Klassen.",
                        BulletPoints = new List<string>
                        {
                            "Einzelne Zuordnung in den Kinder-Stammdaten",
                            "Massenweise Zuordnung über Klassenfilter",
                            "Klassenwechsel bei Schuljahreswechsel",
                            "Überprüfung der Klassengrößen",
                            "Berichte über Klassenverteilung"
                        },
                        InfoPanel = "Eine ausgewogene Klassenverteilung ist wichtig für die Ganztagsplanung."
                    }
                }
            };

            // Thema: Klassenstatistiken
            _contents["classes-statistics"] = new HelpContent
            {
                Key = "classes-statistics",
                Title = "Klassenstatistiken - Auswertungen und Übersichten",
                Category = "Klassen",
                Keywords = new List<string> { "statistik", "auswertung", "klassengröße", "übersicht", "analyse" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // For "klassengröße", the keyword gives 2.0, the header "Klassengrößen
                        // analysieren" 1.5 and the Content 1.0, giving 4.5. The "ß" survives
                        // lowercasing unchanged.
                        Header = "Klassengrößen analysieren",
                        Content = "Übersichten über Klassengrößen und -verteilungen.",
                        BulletPoints = new List<string>
                        {
                            "Anzahl Kinder pro Klasse",
                            "Ganztagsteilnahme pro Klasse",
                            "Vergleich zwischen Klassen",
                            "Auslastungsstatistiken",
                            "Planungsgrundlagen für Ressourcen"
                        },
                        InfoPanel = "Klassenstatistiken helfen bei der optimalen Ressourcenplanung."
                    }
                }
            };
        }

        /// <summary>
        /// Registers the eight topics of category "Angebote", keyed with the "offerings-" prefix.
        /// The first entry holds five sections, one per offering type plus an overview.
        /// </summary>
        private void AddOfferingsContent()
        {
            // Thema: Angebotstypen
            _contents["offerings-types"] = new HelpContent
            {
                Key = "offerings-types",
                Title = "Angebotstypen verstehen",
                Category = "Angebote",
                Keywords = new List<string> { "angebot", "ag", "betreuung", "lernzeit", "mittagessen", "typ" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // Short terms hit inside longer words. For "ag", both the keyword "ag" and
                        // the keyword "mittagessen" contain the term, so keywords alone give 4.0,
                        // before headers such as "AG - Arbeitsgemeinschaften" and "Mittagessen -
                        // …" add 1.5 each.
                        Header = "Verfügbare Angebotstypen",
                        Content = "Der Ganztagsplaner unterstützt vier verschiedene Angebotstypen für die flexible Ganztagsgestaltung.",
                        BulletPoints = new List<string>
                        {
                            "AG - Arbeitsgemeinschaften und Freizeitangebote",
                            "Betreuung - Grundbetreuung und Aufsicht", 
                            "Lernzeit - Hausaufgaben und Lernförderung",
                            "Mittagessen - Verpflegung und Mittagspause"
                        },
                        InfoPanel = "Die Angebotstypen bestimmen die Kategorisierung in Berichten und Statistiken."
                    },
                    new HelpSection
                    {
                        Header = "AG - Arbeitsgemeinschaften",
                        Content = "Arbeitsgemeinschaften bilden das Herzstück des Ganztagsangebots mit vielfältigen Aktivitäten.",
                        BulletPoints = new List<string>
                        {
                            "Sport-AGs: Fußball, Basketball, Turnen, etc.",
                            "Kreativ-AGs: Kunst, Musik, Theater, Handwerk",
                            "Wissenschafts-AGs: Experimente, Technik, Informatik",
                            "Hobby-AGs: Schach, Garten, Kochen, etc."
                        },
                        InfoPanel = "AGs sollten altersgerecht und interessensorientiert angeboten werden für maximale Teilnehmermotivation."
                    },
                    new HelpSection
                    {
                        Header = "Betreuung - Aufsicht und Grundversorgung",
                        Content = "Betreuungsangebote sichern die Grundversorgung und Aufsicht der Kinder.",
                        BulletPoints = new List<string>
                        {
                            "Freispiel und offene Angebote",
                            "Ruhephasen und Entspannung",
                            "Begleitung bei Übergängen",
                            "Aufsicht auf dem Schulhof"
                        }
                    },
                    new HelpSection
                    {
                        Header = "Lernzeit - Hausaufgaben und Förderung",
                        Content = "Lernzeiten unterstützen die schulische Entwicklung durch strukturierte Lernphasen.",
                        BulletPoints = new List<string>
                        {
                            "Hausaufgabenbetreuung mit pädagogischer Unterstützung",
                            "Individuelle Förderung je nach Bedarf",
                            "Stillarbeit und konzentriertes Lernen",
                            "Nachhilfe und Vertiefungsangebote"
                        }
                    },
                    new HelpSection
                    {
                        Header = "Mittagessen - Verpflegung und Pausen",
                        Content = "Mittagessensangebote sorgen für die Verpflegung und wichtige Erholungspausen.",
                        BulletPoints = new List<string>
                        {
                            "Gemeinsame Mahlzeiten in der Mensa",
                            "Tischgemeinschaften und soziales Lernen",
                            "Ernährungsbildung und gesunde Gewohnheiten",
                            "Ruhephasen nach dem Essen"
                        }
                    }
                }
            };

            // Thema: Wochentagsplanung
            _contents["offerings-schedule"] = new HelpContent
            {
                Key = "offerings-schedule",
                Title = "Wochenplanung für Angebote",
                Category = "Angebote",
                Keywords = new List<string> { "wochentag", "montag", "dienstag", "mittwoch", "donnerstag", "freitag", "planung" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // For "ag", five of these keywords contain the letters, namely
                        // "wochentag", "montag", "dienstag", "donnerstag" and "freitag". That
                        // gives 10.0 from keywords alone, more than offerings-types gets from its
                        // keyword "ag" itself.
                        Header = "Angebote zu Wochentagen zuordnen",
                        Content = "Jedes Angebot muss einem bestimmten Wochentag zugeordnet werden.",
                        BulletPoints = new List<string>
                        {
                            "Wählen Sie den Wochentag bei der Angebotserstellung",
                            "Ein Angebot kann nur an einem Tag stattfinden",
                            "Für mehrere Tage erstellen Sie separate Angebote",
                            "Ganztägige Angebote können als 'Ganztag' markiert werden"
                        }
                    },
                    new HelpSection
                    {
                        Header = "Strategische Wochenplanung",
                        Content = "Planen Sie Ihre Angebote strategisch über die Woche verteilt für optimale Auslastung.",
                        BulletPoints = new List<string>
                        {
                            "Montag: Sanfter Start mit ruhigeren Angeboten",
                            "Dienstag-Donnerstag: Hauptaktivitäten und AGs",
                            "Freitag: Entspanntere Angebote zum Wochenausklang",
                            "Gleichmäßige Verteilung der Angebotstypen"
                        },
                        InfoPanel = "Eine ausgewogene Wochenplanung berücksichtigt die natürlichen Rhythmen der Kinder."
                    },
                    new HelpSection
                    {
                        Header = "Zeitslots und Parallelangebote",
                        Content = "Organisieren Sie parallele Angebote für verschiedene Altersgruppen und Interessen.",
                        BulletPoints = new List<string>
                        {
                            "Zeitgleiche Angebote für verschiedene Klassenstufen",
                            "Innen- und Außenangebote als Alternativen",
                            "Ruhige und aktive Angebote parallel anbieten",
                            "Wetterabhängige Ausweichmöglichkeiten einplanen"
                        }
                    }
                }
            };

            // Thema: Kapazitätsplanung
            _contents["offerings-capacity"] = new HelpContent
            {
                Key = "offerings-capacity",
                Title = "Kapazitäten und Teilnehmerbegrenzungen",
                Category = "Angebote",
                Keywords = new List<string> { "kapazität", "teilnehmer", "begrenzung", "maximal", "plätze" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // For "kapazität", the title gives 3.0 and the keyword 2.0. The bullets
                        // "…Kapazitätsbegrenzung…" and "…Mensakapazität" add 0.8 each, totalling
                        // 6.6.
                        Header = "Teilnehmerverwaltung",
                        Content = "Die Teilnehmerzahl wird automatisch durch die Anmeldungen der Kinder verwaltet.",
                        BulletPoints = new List<string>
                        {
                            "Keine manuelle Kapazitätsbegrenzung erforderlich",
                            "Übersicht über Teilnehmerzahlen in Berichten",
                            "Filterfunktionen für Angebote nach Teilnehmerzahl"
                        },
                        InfoPanel = "Der Ganztagsplaner konzentriert sich auf einfache Zuordnung ohne komplexe Kapazitätsverwaltung."
                    },
                    new HelpSection
                    {
                        Header = "Optimale Gruppengrößen",
                        Content = "Beachten Sie pädagogische und praktische Aspekte bei der Gruppengröße.",
                        BulletPoints = new List<string>
                        {
                            "AGs: 8-15 Teilnehmer je nach Aktivität",
                            "Lernzeit: 10-12 Kinder für individuelle Betreuung",
                            "Betreuung: Flexible Gruppengröße je nach Aufsichtskraft",
                            "Mittagessen: Abhängig von Mensakapazität"
                        }
                    },
                    new HelpSection
                    {
                        Header = "Über- und Unterbelegung vermeiden",
                        Content = "Strategien für ausgewogene Angebotsbelegung entwickeln.",
                        BulletPoints = new List<string>
                        {
                            "Beliebte Angebote mehrfach pro Woche anbieten",
                            "Alternative Angebote für überfüllte AGs schaffen",
                            "Schnupperangebote zum Interessenausgleich",
                            "Regelmäßige Belegungsanalyse in Berichten"
                        },
                        InfoPanel = "Nutzen Sie die Berichte-Funktion für regelmäßige Belegungsanalysen und Optimierungen."
                    }
                }
            };

            // Thema: Lehrkräfte zu Angeboten
            _contents["offerings-teachers"] = new HelpContent
            {
                Key = "offerings-teachers",
                Title = "Lehrkräfte zu Angeboten zuordnen",
                Category = "Angebote",
                Keywords = new List<string> { "lehrkraft", "zuordnung", "verantwortlich", "betreuung" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // For "lehrkraft", the keyword gives 2.0, the first header 1.5, two
                        // contents 2.0 and three bullets 2.4, totalling 7.9. The title
                        // "Lehrkräfte…" contributes nothing.
                        Header = "Lehrkraft-Zuordnung beim Angebot",
                        Content = "Ordnen Sie beim Erstellen oder Bearbeiten eines Angebots eine verantwortliche Lehrkraft zu.",
                        BulletPoints = new List<string>
                        {
                            "Dropdown-Liste zeigt alle verfügbaren Lehrkräfte",
                            "Ein Angebot kann eine Lehrkraft haben",
                            "Lehrkräfte können mehrere Angebote betreuen",
                            "Zuordnung ist optional, aber empfohlen"
                        }
                    },
                    new HelpSection
                    {
                        Header = "Fachgerechte Zuordnung",
                        Content = "Berücksichtigen Sie Kompetenzen und Interessen bei der Lehrkraft-Zuordnung.",
                        BulletPoints = new List<string>
                        {
                            "Sport-AGs: Sportlehrkräfte oder qualifizierte Übungsleiter",
                            "Musik/Kunst: Fachkräfte mit entsprechender Ausbildung",
                            "Lernzeit: Lehrkräfte mit pädagogischer Erfahrung",
                            "Externe Anbieter: Spezialisierte Fachkräfte"
                        },
                        InfoPanel = "Dokumentieren Sie Qualifikationen im Zusatzfeld der Lehrkräfte für bessere Zuordnungsübersicht."
                    },
                    new HelpSection
                    {
                        Header = "Vertretungsregelungen",
                        Content = "Planen Sie Vertretungen und Ausfallkonzepte für Ihre Angebote.",
                        BulletPoints = new List<string>
                        {
                            "Co-Betreuung durch zweite Lehrkraft",
                            "Springer-Pool für kurzfristige Vertretungen",
                            "Ausweichangebote bei Lehrkraft-Ausfall",
                            "Zusammenlegung ähnlicher Angebote als Notlösung"
                        }
                    }
                }
            };

            // Thema: Angebote erstellen und verwalten
            _contents["offerings-management"] = new HelpContent
            {
                Key = "offerings-management",
                Title = "Angebote erstellen und verwalten",
                Category = "Angebote",
                Keywords = new List<string> { "erstellen", "verwalten", "bearbeiten", "löschen", "organisation" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // The InfoPanel of the third section mentions the Backup-Bereich.
                        // InfoPanels are not scored and no other field contains "backup", so a
                        // search for "backup" does not return this topic.
                        Header = "Neues Angebot erstellen",
                        Content = "Erstellen Sie strukturiert neue Angebote für Ihr Ganztagsprogramm.",
                        BulletPoints = new List<string>
                        {
                            "Klicken Sie auf 'Neues Angebot' in der Ribbon-Leiste",
                            "Name und Typ sind Pflichtfelder",
                            "Wochentag-Zuordnung ist erforderlich",
                            "Lehrkraft-Zuordnung ist optional aber empfohlen"
                        },
                        InfoPanel = "Verwenden Sie aussagekräftige Namen, die Art und Zielgruppe des Angebots beschreiben."
                    },
                    new HelpSection
                    {
                        Header = "Angebote bearbeiten und anpassen",
                        Content = "Passen Sie bestehende Angebote flexibel an veränderte Bedürfnisse an.",
                        BulletPoints = new List<string>
                        {
                            "Doppelklick auf Angebot oder 'Bearbeiten' verwenden",
                            "Alle Angebotsdetails können nachträglich geändert werden",
                            "Teilnehmerzuordnungen bleiben erhalten",
                            "Änderungen wirken sich sofort systemweit aus"
                        }
                    },
                    new HelpSection
                    {
                        Header = "Angebote löschen",
                        Content = "Entfernen Sie nicht mehr benötigte Angebote sorgfältig aus dem System.",
                        BulletPoints = new List<string>
                        {
                            "Sicherheitsabfrage vor dem Löschen",
                            "Alle Teilnehmerzuordnungen werden entfernt",
                            "Löschvorgang ist nicht rückgängig machbar",
                            "Prüfen Sie vorher die Teilnehmerlisten"
                        },
                        InfoPanel = "Erstellen Sie vor größeren Änderungen immer eine Datensicherung im Backup-Bereich."
                    }
                }
            };

            // Thema: Angebote suchen und filtern
            _contents["offerings-search"] = new HelpContent
            {
                Key = "offerings-search",
                Title = "Angebote suchen und filtern",
                Category = "Angebote",
                Keywords = new List<string> { "suchen", "filtern", "finden", "typ", "wochentag" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // For "wochentag", the keyword gives 2.0, the header "Wochentagsfilter"
                        // 1.5 and its Content "…Wochentagen…" 1.0, giving 4.5.
                        Header = "Angebotssuche nutzen",
                        Content = "Finden Sie schnell die gewünschten Angebote in Ihrer umfangreichen Liste.",
                        BulletPoints = new List<string>
                        {
                            "Suchfeld für Namen und Beschreibungen",
                            "Echtzeitfilterung während der Eingabe",
                            "Suche in allen Angebotsfeldern",
                            "Leeren für vollständige Anzeige"
                        }
                    },
                    new HelpSection
                    {
                        Header = "Nach Typ filtern",
                        Content = "Filtern Sie Angebote nach ihren Typen für bessere Übersicht.",
                        BulletPoints = new List<string>
                        {
                            "Filter nach AG, Betreuung, Lernzeit, Mittagessen",
                            "Kombinierte Ansichten möglich",
                            "Typ-spezifische Auswertungen",
                            "Schnellzugriff auf Angebotskategorien"
                        },
                        InfoPanel = "Typ-Filter helfen bei der systematischen Angebotsverwaltung und Planung."
                    },
                    new HelpSection
                    {
                        Header = "Wochentagsfilter",
                        Content = "Organisieren Sie Angebote nach Wochentagen für die Tagesplanung.",
                        BulletPoints = new List<string>
                        {
                            "Tagesspezifische Angebotslisten",
                            "Wochenplanung und -übersicht",
                            "Parallel-Angebote identifizieren",
                            "Auslastung pro Tag analysieren"
                        }
                    }
                }
            };

            // Thema: Angebote importieren und exportieren
            _contents["offerings-import-export"] = new HelpContent
            {
                Key = "offerings-import-export",
                Title = "Angebote importieren und exportieren",
                Category = "Angebote",
                Keywords = new List<string> { "import", "export", "excel", "übertragung", "sicherung" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // A bullet counts once per term even when it mentions the term twice. For
                        // "excel", the keyword gives 2.0, the second Content 1.0 and the bullet
                        // "Excel-Export … 'Excel-Liste'" 0.8, totalling 3.8.
                        Header = "Angebotslisten exportieren",
                        Content = "Exportieren Sie Ihre Angebotsdaten für externe Verwendung oder Dokumentation.",
                        BulletPoints = new List<string>
                        {
                            "Excel-Export über 'Export' → 'Excel-Liste'",
                            "Alle sichtbaren Angebote werden exportiert",
                            "Spalten: Name, Typ, Wochentag, Lehrkraft",
                            "Ideal für Übersichten und Planungsdokumente"
                        },
                        InfoPanel = "Nutzen Sie Filter vor dem Export, um spezifische Angebotslisten zu erstellen."
                    },
                    new HelpSection
                    {
                        Header = "Angebote importieren",
                        Content = "Importieren Sie Angebotslisten aus Excel-Vorlagen oder anderen Quellen.",
                        BulletPoints = new List<string>
                        {
                            "Verwenden Sie die Angebote-Vorlage aus dem Vorlagen-Bereich",
                            "Pflichtfelder: Name, Typ, Wochentag",
                            "Optionale Felder: Lehrkraft (falls vorhanden)",
                            "Import über 'Masterdaten-Import'"
                        }
                    },
                    new HelpSection
                    {
                        Header = "Angebotspläne übertragen",
                        Content = "Übertragen Sie Angebotspläne zwischen Schuljahren oder Standorten.",
                        BulletPoints = new List<string>
                        {
                            "Export der aktuellen Angebote als Vorlage",
                            "Anpassung der Lehrkraft-Zuordnungen",
                            "Bereinigung nicht mehr aktueller Angebote",
                            "Import in neues System oder Schuljahr"
                        },
                        InfoPanel = "Angebotspläne lassen sich gut als Basis für neue Schuljahre wiederverwenden."
                    }
                }
            };

            // Thema: Angebots-Berichte
            _contents["offerings-reports"] = new HelpContent
            {
                Key = "offerings-reports",
                Title = "Angebots-Berichte und Statistiken",
                Category = "Angebote",
                Keywords = new List<string> { "berichte", "statistik", "auswertung", "übersicht", "analyse" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // For "belegung", only the header "Belegungsanalysen" matches, giving 1.5.
                        // The preview is the second section's Content, not the first, because
                        // GeneratePreview takes the first section whose header or content contains
                        // a term.
                        Header = "Angebotsübersichten erstellen",
                        Content = "Nutzen Sie verschiedene Berichte für umfassende Angebotsanalysen.",
                        BulletPoints = new List<string>
                        {
                            "Vollständige Angebotslisten nach Typ",
                            "Wochentag-spezifische Übersichten",
                            "Lehrkraft-Angebot-Zuordnungen",
                            "Teilnehmerzahlen pro Angebot"
                        }
                    },
                    new HelpSection
                    {
                        Header = "Belegungsanalysen",
                        Content = "Analysieren Sie die Nachfrage und Auslastung Ihrer Angebote systematisch.",
                        BulletPoints = new List<string>
                        {
                            "Angebote nach Teilnehmerzahl sortieren",
                            "Über- und unterbelegte Angebote identifizieren",
                            "Trend-Analysen über mehrere Wochen",
                            "Optimierungspotenziale erkennen"
                        },
                        InfoPanel = "Regelmäßige Belegungsanalysen helfen bei der bedarfsgerechten Angebotsentwicklung."
                    },
                    new HelpSection
                    {
                        Header = "Planungsberichte",
                        Content = "Erstellen Sie Berichte für strategische Angebotsentwicklung und -planung.",
                        BulletPoints = new List<string>
                        {
                            "Angebots-Mix nach Typ und Wochentag",
                            "Lehrkraft-Auslastung pro Angebot",
                            "Raumbedarfe und Ressourcenplanung",
                            "Kostenstellen und Finanzierungsübersicht"
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Registers the five topics of category "Berichte", keyed with the "reports-" prefix.
        /// </summary>
        private void AddReportsContent()
        {
            // Thema: Berichte Übersicht
            _contents["reports-overview"] = new HelpContent
            {
                Key = "reports-overview",
                Title = "Berichte und Auswertungen",
                Category = "Berichte",
                Keywords = new List<string> { "bericht", "auswertung", "statistik", "übersicht", "ganztag" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // For "diagramm", this topic gets 0.8 from its last bullet "…Diagramme",
                        // while reports-charts matches in title and headers and ranks far above
                        // it.
                        Header = "Verfügbare Berichte",
                        Content = "Der Bereich Berichte bietet umfassende Auswertungen Ihrer Ganztagsplanung.",
                        BulletPoints = new List<string>
                        {
                            "Ganztagsübersicht mit detaillierten Zahlen",
                            "Ganztagsverteilung nach Klassenstufen",
                            "Gruppenübersichten für Angebote",
                            "Grafische Darstellungen und Diagramme"
                        }
                    }
                }
            };

            // Thema: Verteilungsberichte
            _contents["reports-distribution"] = new HelpContent
            {
                Key = "reports-distribution",
                Title = "Ganztagsverteilung - Teilnahme-Analysen",
                Category = "Berichte",
                Keywords = new List<string> { "verteilung", "ganztag", "teilnahme", "statistik", "analyse" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // For "teilnahme", the title gives 3.0, the keyword 2.0, the header 1.5,
                        // the Content "Ganztagsteilnahme" 1.0, and two bullets 1.6, totalling 9.1.
                        Header = "Teilnahme-Verteilung analysieren",
                        Content = "Verstehen Sie, wie sich die Ganztagsteilnahme verteilt.",
                        BulletPoints = new List<string>
                        {
                            "Teilnahme nach Wochentagen",
                            "Teilnahme nach Klassen",
                            "Trends und Entwicklungen",
                            "Vergleiche zwischen Zeiträumen",
                            "Grundlage für Kapazitätsplanung"
                        },
                        InfoPanel = "Diese Analysen sind wichtig für strategische Entscheidungen."
                    }
                }
            };

            // Thema: Gruppenübersichten
            _contents["reports-groups"] = new HelpContent
            {
                Key = "reports-groups",
                Title = "Gruppenübersichten - Berichte nach Gruppierungen",
                Category = "Berichte",
                Keywords = new List<string> { "gruppen", "übersicht", "klassen", "angebote", "gruppierung" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // For "lehrkraft", the third header gives 1.5 and the bullet
                        // "Arbeitsbelastung pro Lehrkraft" 0.8, totalling 2.3. The first two
                        // sections contain no match, so the preview is the third section's
                        // Content.
                        Header = "Klassenweise Berichte",
                        Content = "Erstellen Sie detaillierte Berichte für einzelne oder mehrere Klassen.",
                        BulletPoints = new List<string>
                        {
                            "Ganztagsteilnahme pro Klasse analysieren",
                            "Angebotsbelegung nach Klassen aufgeschlüsselt",
                            "Vergleiche zwischen verschiedenen Klassen",
                            "Trends in der Klassenbeteiligung",
                            "Grundlage für klassenspezifische Maßnahmen"
                        },
                        InfoPanel = "Klassenberichte helfen bei der gezielten Förderung und Angebotsentwicklung."
                    },
                    new HelpSection
                    {
                        Header = "Angebots-Gruppenberichte",
                        Content = "Analysen gruppiert nach Angebotstypen oder -kategorien.",
                        BulletPoints = new List<string>
                        {
                            "Teilnahme nach Angebotstypen (AG, Betreuung, etc.)",
                            "Beliebtheit verschiedener Angebotskategorien",
                            "Zeitliche Verteilung der Angebote",
                            "Ressourcenbedarf pro Angebotstyp",
                            "Optimierungspotentiale identifizieren"
                        },
                        InfoPanel = "Diese Berichte unterstützen die strategische Angebotsentwicklung und Ressourcenplanung."
                    },
                    new HelpSection
                    {
                        Header = "Lehrkraft-Gruppenanalysen",
                        Content = "Berichte gruppiert nach Lehrkräften und deren Verantwortungsbereichen.",
                        BulletPoints = new List<string>
                        {
                            "Arbeitsbelastung pro Lehrkraft",
                            "Erfolg der von Lehrkräften betreuten Angebote",
                            "Spezialisierungen und Expertenbereiche",
                            "Fortbildungsbedarfe identifizieren",
                            "Leistungsanerkennung und Feedback-Grundlage"
                        },
                        InfoPanel = "Lehrkraft-Analysen fördern Personalentwicklung und faire Anerkennung."
                    }
                }
            };

            // Thema: Berichte-Druck
            _contents["reports-printing"] = new HelpContent
            {
                Key = "reports-printing",
                Title = "Druckfunktionen - Berichte professionell ausgeben",
                Category = "Berichte",
                Keywords = new List<string> { "drucken", "pdf", "berichte", "layout", "export" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // For "pdf", the keyword gives 2.0, plus "PDF-Export…" and "Serien-PDF…"
                        // at 0.8 each, totalling 3.6. This ranks above students-printing's 2.8.
                        Header = "Berichte drucken und exportieren",
                        Content = "Geben Sie Ihre Berichte professionell aus für Meetings und Dokumentation.",
                        BulletPoints = new List<string>
                        {
                            "PDF-Export für digitale Verteilung",
                            "Direkter Druck auf lokale und Netzwerk-Drucker",
                            "Verschiedene Formatoptionen (A4, A3, Querformat)",
                            "Automatische Seitennummerierung und Kopfzeilen",
                            "Logo und Schulinformationen integrieren"
                        },
                        InfoPanel = "Professionelle Berichtsausgabe macht Ihre Analysen präsentabel für Schulleitung und Behörden."
                    },
                    new HelpSection
                    {
                        Header = "Layout-Anpassungen",
                        Content = "Passen Sie das Erscheinungsbild Ihrer Berichte an Ihre Bedürfnisse an.",
                        BulletPoints = new List<string>
                        {
                            "Schriftarten und -größen anpassen",
                            "Farben und Corporate Design integrieren",
                            "Spalten-Layout für bessere Lesbarkeit",
                            "Diagramme und Grafiken einbinden",
                            "Zusätzliche Informationen und Kommentare"
                        },
                        InfoPanel = "Angepasste Layouts machen Ihre Berichte einheitlich und professionell."
                    },
                    new HelpSection
                    {
                        Header = "Seriendrucke und Automatisierung",
                        Content = "Automatisieren Sie wiederkehrende Berichte für mehr Effizienz.",
                        BulletPoints = new List<string>
                        {
                            "Automatische Berichterstellung nach Zeitplan",
                            "Serien-PDF für verschiedene Empfänger",
                            "Batch-Export für mehrere Berichte",
                            "E-Mail-Versand direkt aus dem System",
                            "Archivierung in strukturierten Ordnern"
                        },
                        InfoPanel = "Automatisierte Berichterststellung spart Zeit und sorgt für Regelmäßigkeit."
                    }
                }
            };

            // Thema: Diagramm-Funktionen
            _contents["reports-charts"] = new HelpContent
            {
                Key = "reports-charts",
                Title = "Diagramme - Daten visuell darstellen",
                Category = "Berichte",
                Keywords = new List<string> { "diagramme", "charts", "grafiken", "visualisierung", "statistik" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // For "export", the header "Export und Integration" gives 1.5 and the
                        // bullet "Export als Bilddateien…" 0.8, totalling 2.3. The keyword list
                        // holds no export term.
                        Header = "Diagrammtypen und Verwendung",
                        Content = "Verschiedene Diagrammtypen für unterschiedliche Datenanalysen.",
                        BulletPoints = new List<string>
                        {
                            "Balkendiagramme für Vergleiche zwischen Gruppen",
                            "Kreisdiagramme für Verteilungsanalysen",
                            "Liniendiagramme für zeitliche Entwicklungen",
                            "Säulendiagramme für kategorische Daten",
                            "Kombinierte Diagramme für komplexe Analysen"
                        },
                        InfoPanel = "Visuelle Darstellungen machen komplexe Daten verständlich und überzeugend."
                    },
                    new HelpSection
                    {
                        Header = "Diagramme anpassen und gestalten",
                        Content = "Personalisieren Sie Ihre Diagramme für optimale Wirkung.",
                        BulletPoints = new List<string>
                        {
                            "Farben an Schuldesign anpassen",
                            "Titel und Beschriftungen hinzufügen",
                            "Achsen-Skalierung optimieren",
                            "Legenden und Erklärungen einfügen",
                            "3D-Effekte und Animationen (optional)"
                        },
                        InfoPanel = "Gut gestaltete Diagramme erhöhen die Akzeptanz und das Verständnis Ihrer Berichte."
                    },
                    new HelpSection
                    {
                        Header = "Export und Integration",
                        Content = "Nutzen Sie Diagramme in verschiedenen Kontexten und Formaten.",
                        BulletPoints = new List<string>
                        {
                            "Export als Bilddateien (PNG, JPG)",
                            "Integration in PDF-Berichte",
                            "Kopieren für Präsentationen",
                            "Einbindung in Word-Dokumente",
                            "Online-Sharing für Gremienarbeit"
                        },
                        InfoPanel = "Flexible Export-Optionen ermöglichen die Nutzung von Diagrammen in verschiedenen Kontexten."
                    }
                }
            };
        }

        /// <summary>
        /// Registers the four topics of category "Administration", keyed with the "admin-" prefix,
        /// each with one section.
        /// </summary>
        private void AddAdminContent()
        {
            // Thema: Willkommen-Assistent
            _contents["admin-welcome"] = new HelpContent
            {
                Key = "admin-welcome",
                Title = "Willkommen-Assistent - Erste Schritte",
                Category = "Administration",
                Keywords = new List<string> { "willkommen", "assistent", "setup", "konfiguration", "erste schritte" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // The keyword "erste schritte" contains a space, but a query is split on
                        // spaces. "erste schritte" therefore scores as two terms: "erste" gets 6.8
                        // (title, keyword, "Ersteinrichtung" in the Content, one bullet) and
                        // "schritte" gets 5.0 (title, keyword), totalling 11.8.
                        Header = "System einrichten",
                        Content = "Der Willkommen-Assistent führt Sie durch die Ersteinrichtung.",
                        BulletPoints = new List<string>
                        {
                            "Grundkonfiguration des Systems",
                            "Erste Klassen und Lehrkräfte anlegen",
                            "Angebotstypen definieren",
                            "Musterdaten laden für Testzwecke",
                            "Wichtige Einstellungen konfigurieren"
                        },
                        InfoPanel = "Der Assistent macht den Einstieg in den Ganztagsplaner einfach."
                    }
                }
            };
            
            // Thema: Updates erstellen
            _contents["admin-updates"] = new HelpContent
            {
                Key = "admin-updates",
                Title = "System-Updates - Software aktuell halten",
                Category = "Administration",
                Keywords = new List<string> { "update", "aktualisierung", "version", "software", "neuigkeiten" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // For "update", the title "System-Updates…" gives 3.0, the keyword 2.0,
                        // the header 1.5 and the bullet "…Updates" 0.8, totalling 7.3.
                        // about-version gets 2.8 for the same term.
                        Header = "Automatische Update-Prüfung",
                        Content = "Das Programm prüft automatisch auf verfügbare Aktualisierungen.",
                        BulletPoints = new List<string>
                        {
                            "Tägliche automatische Prüfung",
                            "Benachrichtigung bei verfügbaren Updates",
                            "Download und Installation mit einem Klick",
                            "Automatische Datensicherung vor Aktualisierungen",
                            "Übersicht der neuen Funktionen"
                        },
                        InfoPanel = "Regelmäßige Updates sorgen für Sicherheit und neue Funktionen."
                    }
                }
            };
            
            // Thema: Datenbankpfad ändern
            _contents["admin-database"] = new HelpContent
            {
                Key = "admin-database",
                Title = "Datenbankpfad - Speicherort verwalten",
                Category = "Administration",
                Keywords = new List<string> { "datenbank", "pfad", "speicherort", "netzwerk", "lokal" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // For "netzwerk", the keyword gives 2.0 and two bullets give 0.8 each,
                        // totalling 3.6. The InfoPanel mention adds nothing.
                        Header = "Datenbank-Speicherort ändern",
                        Content = "Verwalten Sie den Speicherort Ihrer Daten.",
                        BulletPoints = new List<string>
                        {
                            "Lokale Speicherung vs. Netzwerk-Speicherung",
                            "Pfad ändern für Mehrbenutzerbetrieb",
                            "Automatische Erkennung von Netzwerk-Speicherorten",
                            "Migration zwischen Speicherorten",
                            "Zugriffsrechte und Sicherheit"
                        },
                        InfoPanel = "Netzwerk-Speicherung kann für Mehrbenutzerbetrieb verwendet werden."
                    }
                }
            };

            // Thema: Lizenzierung
            _contents["admin-license"] = new HelpContent
            {
                Key = "admin-license",
                Title = "Lizenzierung und Aktivierung",
                Category = "Administration",
                Keywords = new List<string> { "lizenz", "aktivierung", "schlüssel", "vollversion", "test" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // For "lizenz", the title gives 3.0, the keyword 2.0, the header 1.5 and
                        // three bullets 2.4, totalling 8.9. about-license scores 9.1 and is listed
                        // first.
                        Header = "Lizenzschlüssel eingeben",
                        Content = "Über den Bereich Administration können Sie Ihre Vollversion aktivieren.",
                        BulletPoints = new List<string>
                        {
                            "Klicken Sie auf 'Lizenz eingeben'",
                            "Geben Sie Ihren Lizenzschlüssel ein",
                            "Volllizenzen haben Vorrang vor Testlizenzen",
                            "Die Aktivierung erfolgt sofort"
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Registers the three topics of category "Vorlagen", keyed with the "templates-" prefix.
        /// All three carry the keyword "template", so that query yields a three-way tie at 2.0.
        /// </summary>
        private void AddTemplatesContent()
        {
            // Thema: Import-Vorlagen
            _contents["templates-import"] = new HelpContent
            {
                Key = "templates-import",
                Title = "Import-Vorlagen - Strukturierte Datenübernahme",
                Category = "Vorlagen",
                Keywords = new List<string> { "import", "vorlage", "template", "struktur", "format" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // For "vorlage", the title "Import-Vorlagen…" gives 3.0, the keyword 2.0,
                        // the header 1.5, the Content 1.0 and the bullet "Vorlagen für…" 0.8,
                        // totalling 8.3.
                        Header = "Import-Vorlagen verwenden",
                        Content = "Nutzen Sie strukturierte Vorlagen für fehlerfreie Datenübernahme.",
                        BulletPoints = new List<string>
                        {
                            "Vorlagen für verschiedene Datentypen",
                            "Exakte Spalten-Definitionen",
                            "Beispieldaten für Orientierung",
                            "Validierungsregeln integriert",
                            "Geeignet für alle gängigen Schulverwaltungsprogramme"
                        },
                        InfoPanel = "Vorlagen bieten eine strukturierte Grundlage für die Datenübernahme."
                    }
                }
            };

            // Thema: Druckvorlagen
            _contents["templates-print"] = new HelpContent
            {
                Key = "templates-print",
                Title = "Druckvorlagen - Listen und Berichte anpassen",
                Category = "Vorlagen",
                Keywords = new List<string> { "druck", "vorlage", "template", "layout", "anpassung" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // For "template", only the keyword matches, giving 2.0, the same score as
                        // the other two Vorlagen topics. Their relative order then follows
                        // dictionary enumeration.
                        Header = "Drucklayouts anpassen",
                        Content = "Passen Sie Druckvorlagen an Ihre schulspezifischen Bedürfnisse an.",
                        BulletPoints = new List<string>
                        {
                            "Logo und Schulkopf einfügen",
                            "Spalten-Layout anpassen",
                            "Schriftarten und -größen definieren",
                            "Zusätzliche Informationsfelder",
                            "Verschiedene Formate für verschiedene Zwecke"
                        },
                        InfoPanel = "Angepasste Druckvorlagen geben Ihren Listen ein professionelles Erscheinungsbild."
                    }
                }
            };

            // Thema: Excel-Vorlagen
            _contents["templates-excel"] = new HelpContent
            {
                Key = "templates-excel",
                Title = "Excel-Vorlagen für Import",
                Category = "Vorlagen",
                Keywords = new List<string> { "excel", "vorlage", "template", "import", "masterdata" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // For "masterdata", only this keyword matches, giving 2.0. The bullet
                        // "'Masterdaten-Import'" in offerings-import-export does not contain the
                        // term, because "masterdaten" differs after "masterdat".
                        Header = "Excel-Vorlagen herunterladen",
                        Content = "Für den Datenimport stehen vorgefertigte Excel-Vorlagen zur Verfügung.",
                        BulletPoints = new List<string>
                        {
                            "Angebote-Vorlage mit allen erforderlichen Spalten",
                            "Lehrkräfte-Vorlage für Personaldaten",
                            "Klassen-Vorlage für Klassendaten",
                            "Strukturierte Vorlagen vermeiden Importfehler"
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Registers the four topics of category "Datenmanagement", keyed with the "backup-"
        /// prefix.
        /// </summary>
        private void AddBackupContent()
        {
            // Thema: Datensicherungen
            _contents["backup-restore"] = new HelpContent
            {
                Key = "backup-restore",
                Title = "Backup wiederherstellen - Daten zurückspielen",
                Category = "Datenmanagement",
                Keywords = new List<string> { "backup", "wiederherstellen", "restore", "zurückspielen", "notfall" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // For "backup", the title gives 3.0, the keyword 2.0, the header "Aus
                        // Backup wiederherstellen" 1.5 and the bullet "Backup-Datei auswählen"
                        // 0.8, totalling 7.3. The preview is this section's Content.
                        Header = "Aus Backup wiederherstellen",
                        Content = "Spielen Sie Datensicherungen bei Bedarf zurück.",
                        BulletPoints = new List<string>
                        {
                            "Backup-Datei auswählen",
                            "Vorschau der zu wiederherstellenden Daten",
                            "Vollständige oder selektive Wiederherstellung",
                            "Automatische Sicherung vor Wiederherstellung",
                            "Bestätigung vor finaler Ausführung"
                        },
                        InfoPanel = "Die Wiederherstellung überschreibt alle aktuellen Daten - seien Sie vorsichtig!"
                    }
                }
            };

            // Thema: Automatische Sicherungen
            _contents["backup-automatic"] = new HelpContent
            {
                Key = "backup-automatic",
                Title = "Automatische Backups - Schutz ohne Aufwand",
                Category = "Datenmanagement",
                Keywords = new List<string> { "automatisch", "backup", "regelmäßig", "schutz", "sicherheit" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // For "backup", the title "Automatische Backups…" gives 3.0, the keyword
                        // 2.0 and three bullets ending in "Backups" 2.4, totalling 7.4. The header
                        // and content do not contain the term, so the preview is the fallback
                        // first-section Content.
                        Header = "Automatische Sicherungen konfigurieren",
                        Content = "Richten Sie regelmäßige automatische Datensicherungen ein.",
                        BulletPoints = new List<string>
                        {
                            "Täglich, wöchentlich oder monatlich",
                            "Speicherort für automatische Backups",
                            "Aufbewahrungsdauer alter Backups",
                            "Benachrichtigung bei erfolgreichen Backups",
                            "Automatische Bereinigung alter Sicherungen"
                        },
                        InfoPanel = "Automatische Backups sind der beste Schutz vor Datenverlust."
                    }
                }
            };

            // Thema: Backup-Details
            _contents["backup-details"] = new HelpContent
            {
                Key = "backup-details",
                Title = "Backup-Details - Sicherungen verstehen und verwalten",
                Category = "Datenmanagement",
                Keywords = new List<string> { "backup", "details", "information", "verwaltung", "übersicht" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // For "backup", the title gives 3.0, the keyword 2.0 and three headers
                        // 4.5. Bullets in the second, third and fourth sections add 2.4, totalling
                        // 11.9, the highest Datenmanagement score for that term.
                        Header = "Backup-Informationen verstehen",
                        Content = "Verstehen Sie die Details Ihrer Datensicherungen für beste Verwaltung.",
                        BulletPoints = new List<string>
                        {
                            "Erstellungsdatum und -uhrzeit",
                            "Art der Datensicherung",
                            "Dateigröße und Komprimierungsgrad",
                            "Anzahl gesicherter Datensätze",
                            "Version des Programms bei der Sicherung"
                        },
                        InfoPanel = "Detaillierte Backup-Informationen helfen bei der Auswahl der richtigen Sicherung für die Wiederherstellung."
                    },
                    new HelpSection
                    {
                        Header = "Backup-Verwaltung und Organisation",
                        Content = "Organisieren Sie Ihre Sicherungen für beste Übersichtlichkeit.",
                        BulletPoints = new List<string>
                        {
                            "Eindeutige Benennungskonventionen verwenden",
                            "Regelmäßige Bereinigung alter Sicherungen",
                            "Kategorisierung nach Anlass (täglich, Schuljahreswechsel, etc.)",
                            "Speicherort-Management für lokale und Netzwerk-Backups",
                            "Kommentare und Notizen zu besonderen Sicherungen"
                        },
                        InfoPanel = "Gute Organisation macht es einfacher, im Ernstfall schnell die richtige Sicherung zu finden."
                    },
                    new HelpSection
                    {
                        Header = "Backup-Qualität und Integrität",
                        Content = "Überprüfen Sie die Qualität und Vollständigkeit Ihrer Sicherungen.",
                        BulletPoints = new List<string>
                        {
                            "Überprüfung der Vollständigkeit der Sicherungsdateien",
                            "Testwiederherstellung in separate Umgebung",
                            "Überprüfung der Dateigröße auf Plausibilität",
                            "Vergleich mit vorherigen Sicherungen",
                            "Dokumentation von Backup-Problemen"
                        },
                        InfoPanel = "Überprüfungen können die Qualität der Sicherungen bestätigen."
                    },
                    new HelpSection
                    {
                        Header = "Notfall-Wiederherstellung planen",
                        Content = "Bereiten Sie sich auf verschiedene Notfall-Szenarien vor.",
                        BulletPoints = new List<string>
                        {
                            "Dokumentation der Wiederherstellungsprozesse",
                            "Mehrere Backup-Generationen vorhalten",
                            "Externe Sicherungsmedien für Katastrophenfälle",
                            "Verantwortlichkeiten und Zugänge definieren",
                            "Regelmäßige Übung der Wiederherstellung"
                        },
                        InfoPanel = "Notfall-Planung kann bei der Wiederherstellung helfen."
                    }
                }
            };

            // Thema: Backup erstellen
            _contents["backup-create"] = new HelpContent
            {
                Key = "backup-create",
                Title = "Backup erstellen",
                Category = "Datenmanagement",
                Keywords = new List<string> { "backup", "sicherung", "datensicherung", "erstellen", "manuell" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // For "backup", the title gives 3.0, the keyword 2.0, the Content
                        // ("Backups") 1.0 and two bullets 1.6, totalling 7.6. The keyword
                        // "datensicherung" does not contain "backup" and adds nothing.
                        Header = "Manuelle Sicherung erstellen",
                        Content = "Erstellen Sie regelmäßig manuelle Backups Ihrer wichtigen Daten.",
                        BulletPoints = new List<string>
                        {
                            "Klicken Sie auf 'Sicherung anlegen'",
                            "Geben Sie eine aussagekräftige Beschreibung ein",
                            "Das Backup wird automatisch mit Zeitstempel versehen",
                            "Backups enthalten alle Kinder, Angebote und Einstellungen"
                        },
                        InfoPanel = "Erstellen Sie vor wichtigen Änderungen oder Schuljahreswechseln immer ein Backup."
                    }
                }
            };
        }

        /// <summary>
        /// Registers the three topics of category "Über", keyed with the "about-" prefix.
        /// </summary>
        private void AddAboutContent()
        {
            // Thema: Lizenzinformationen
            _contents["about-license"] = new HelpContent
            {
                Key = "about-license",
                Title = "Lizenzinformationen - Rechtliche Hinweise",
                Category = "Über",
                Keywords = new List<string> { "lizenz", "copyright", "rechtlich", "nutzung", "bedingungen" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // For "lizenz", the title gives 3.0, the keyword 2.0, the header 1.5, the
                        // Content 1.0 and two bullets 1.6, totalling 9.1. This ranks above
                        // admin-license's 8.9.
                        Header = "Lizenz und Nutzungsrechte",
                        Content = "Informationen zu Lizenz und Nutzungsbedingungen.",
                        BulletPoints = new List<string>
                        {
                            "Lizenztyp und Gültigkeitsdauer",
                            "Anzahl zulässiger Installationen",
                            "Nutzungsrechte und Einschränkungen",
                            "Support-Leistungen",
                            "Kontakt für Lizenzfragen"
                        },
                        InfoPanel = "Bei Lizenzfragen wenden Sie sich an den Support."
                    }
                }
            };

            // Thema: Kontakt und Support
            _contents["about-contact"] = new HelpContent
            {
                Key = "about-contact",
                Title = "Kontakt & Support - Hilfe und Unterstützung",
                Category = "Über",
                Keywords = new List<string> { "kontakt", "support", "hilfe", "telefon", "email", "website" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // For "email", only the keyword matches, giving 2.0. The bullet "E-Mail
                        // Support…" does not, because the hyphen breaks the substring.
                        Header = "Support-Kontakte",
                        Content = "Verschiedene Wege, um Hilfe und Unterstützung zu erhalten.",
                        BulletPoints = new List<string>
                        {
                            "E-Mail Support für allgemeine Fragen",
                            "Telefon-Support für dringende Probleme",
                            "Online-Dokumentation und FAQ",
                            "Video-Tutorials und Schulungen",
                            "Community-Forum für Erfahrungsaustausch"
                        },
                        InfoPanel = "Für schnelle Hilfe beschreiben Sie Ihr Problem möglichst detailliert."
                    }
                }
            };

            // Thema: Versionsinformationen
            _contents["about-version"] = new HelpContent
            {
                Key = "about-version",
                Title = "Versionsinformationen",
                Category = "Über",
                Keywords = new List<string> { "version", "build", "update", "changelog", "aktuell" },
                Sections = new List<HelpSection>
                {
                    new HelpSection
                    {
                        // For "version", the title "Versionsinformationen" gives 3.0, the keyword
                        // 2.0, the Content "…Version." 1.0 and the bullet "Versionsnummer…" 0.8,
                        // totalling 6.8.
                        Header = "Aktuelle Version",
                        Content = "Im Über-Bereich finden Sie alle Informationen zur aktuell installierten Version.",
                        BulletPoints = new List<string>
                        {
                            "Versionsnummer und Build-Datum",
                            "Lizenzinformationen und Gültigkeitsdauer",
                            "Kontaktinformationen für Support",
                            "Links zu Updates und Dokumentation"
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Sums fixed weights per hit: 3.0 per term found in the title, 2.0 per keyword containing
        /// a term, 1.5 per section header, 1.0 per section content and 0.8 per bullet. Each field
        /// counts at most once per term however often the term appears in it. The result is not
        /// normalized, so topics with more keywords, sections or bullets can collect higher scores
        /// for the same term.
        /// </summary>
        private double CalculateRelevance(HelpContent content, string[] searchTerms)
        {
            // Starts at zero, so a topic with no hit in any scored field returns 0 and
            // SearchContent drops it.
            double relevance = 0;

            // Titel-Treffer haben höchste Relevanz
            foreach (var term in searchTerms)
            {
                // Title is lowercased on every call. Terms arrive already lowercased by
                // SearchContent, so the comparison ignores case but not umlauts: "lehrkraft" does
                // not match "Lehrkräfte".
                if (content.Title.ToLower().Contains(term))
                {
                    relevance += 3.0;
                }
            }

            // Keyword-Treffer haben hohe Relevanz
            foreach (var term in searchTerms)
            {
                // Every keyword is tested separately, so a term found in three keywords adds 6.0,
                // and a keyword listed twice counts twice. Keywords is dereferenced without a null
                // check, so every entry needs a list.
                foreach (var keyword in content.Keywords)
                {
                    // The keyword must contain the term, not the reverse. "kind" matches the
                    // keyword "kinder", but "kinder" does not match a keyword "kind".
                    if (keyword.ToLower().Contains(term))
                    {
                        relevance += 2.0;
                    }
                }
            }

            // Section-Header-Treffer haben mittlere Relevanz
            foreach (var section in content.Sections)
            {
                // Sections are walked in list order, but order does not affect the sum. It only
                // matters in GeneratePreview.
                foreach (var term in searchTerms)
                {
                    // A null or empty header is skipped rather than throwing. Sections without a
                    // header simply earn nothing here.
                    if (!string.IsNullOrEmpty(section.Header) && section.Header.ToLower().Contains(term))
                    {
                        relevance += 1.5;
                    }
                }
            }

            // Content-Treffer haben normale Relevanz
            foreach (var section in content.Sections)
            {
                foreach (var term in searchTerms)
                {
                    // Content gets the same null/empty guard as Header. A content mentioning a
                    // term twice still adds only 1.0.
                    if (!string.IsNullOrEmpty(section.Content) && section.Content.ToLower().Contains(term))
                    {
                        relevance += 1.0;
                    }

                    // Bullet-Point-Treffer
                    foreach (var bullet in section.BulletPoints)
                    {
                        // Each bullet is tested once per term. The BulletPoints list and its items
                        // are dereferenced without null checks, so every section needs a list of
                        // non-null strings.
                        if (bullet.ToLower().Contains(term))
                        {
                            relevance += 0.8;
                        }
                    }
                }
            }

            // Example for "backup" on backup-create: title 3.0 + keyword 2.0 + content 1.0 + two
            // bullets 1.6 gives 7.6.
            return relevance;
        }

        /// <summary>
        /// Returns the Content of the first section whose header or content contains any query
        /// term, cut to 200 characters. If no section qualifies, it returns the first section's
        /// Content. If there are no sections at all, it returns a fixed German text. Title,
        /// keywords and bullets play no part, so a topic found only through them always gets its
        /// first section.
        /// </summary>
        private string GeneratePreview(HelpContent content, string[] searchTerms)
        {
            // Ersten passenden Abschnitt für die Vorschau finden
            foreach (var section in content.Sections)
            {
                // A null Header or Content concatenates as an empty string, so this line does not
                // throw. The space between them keeps a term from matching across the boundary,
                // since terms never contain spaces.
                var sectionText = (section.Header + " " + section.Content).ToLower();
                
                // Terms are tried in query order, but the outer loop decides: the earliest
                // matching section wins regardless of which term matched.
                foreach (var term in searchTerms)
                {
                    if (sectionText.Contains(term))
                    {
                        // Content is preferred even when only the header matched. The header is
                        // used only when Content is null, and an empty string when both are null.
                        var preview = section.Content ?? section.Header ?? "";
                        // Text over 200 characters is cut at character 200 and "..." is appended,
                        // so a preview is at most 203 characters long. The cut can fall in the
                        // middle of a word. Text of 200 characters or fewer is returned unchanged.
                        return preview.Length > 200 ? preview.Substring(0, 200) + "..." : preview;
                    }
                }
            }

            // Fallback: Ersten Abschnitt nehmen
            var firstSection = content.Sections.FirstOrDefault();
            // Reached when no header or content matched, for example when only the title, keywords
            // or bullets contained the term. FirstOrDefault yields null for an empty Sections
            // list.
            if (firstSection != null)
            {
                var preview = firstSection.Content ?? firstSection.Header ?? "";
                // Same 200-character cut as above, so fallback previews look the same as matched
                // ones.
                return preview.Length > 200 ? preview.Substring(0, 200) + "..." : preview;
            }

            // Only an entry with no sections reaches this line; every entry registered here has at
            // least one.
            return "Keine Vorschau verfügbar.";
        }

        /// <summary>
        /// Lists which query terms occur in the entry's title, keywords, headers or contents, in
        /// query order and including duplicate terms. Bullets and InfoPanels are excluded, so a
        /// term that scored only through a bullet is missing from the list even though the topic
        /// was returned.
        /// </summary>
        private List<string> GetMatchedTerms(HelpContent content, string[] searchTerms)
        {
            var matchedTerms = new List<string>();
            // One lowercased string of title, keywords, and header plus content of each section,
            // joined with spaces. Because terms never contain spaces, a term cannot match across
            // two fields. Null headers or contents join as empty text.
            var allText = $"{content.Title} {string.Join(" ", content.Keywords)} {string.Join(" ", content.Sections.Select(s => s.Header + " " + s.Content))}".ToLower();

            foreach (var term in searchTerms)
            {
                // Simple containment on the joined text. Unlike the score, it does not count how
                // often or where a term appears, only whether it appears at all.
                if (allText.Contains(term))
                {
                    matchedTerms.Add(term);
                }
            }

            // For "backup zeitstempel" on backup-create, the result is ["backup"]: "zeitstempel"
            // appears only in a bullet, which adds 0.8 to the score but is not part of the joined
            // text.
            return matchedTerms;
        }
    }
}
