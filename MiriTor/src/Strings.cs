/*
 * Provides every user-visible text from one table. Each key maps to a two-entry array: index 0 is
 * Lithuanian and index 1 is English, and the English flag picks which one Get returns. A key
 * missing from the table comes back unchanged, so an absent text shows up as its key rather than
 * throwing. The formatting overload fills {0}-style placeholders. Callers read texts when they
 * build or refresh their controls (EmptyView.ApplyTexts, for example), so a language change only
 * shows once they read them again.
 */
using System.Collections.Generic;

namespace MiriTor
{
    /// <summary>The viewer's strings in Lithuanian and English – one copy, chosen on first start.</summary>
    internal static class Strings
    {
        /// <summary>
        /// Defaults to false, which selects Lithuanian. Changing it raises no notification, so
        /// every screen that shows text has to fetch its strings again through Get after it is
        /// flipped.
        /// </summary>
        public static bool English;

        /// <summary>
        /// Looks up the key and picks index 1 when English is set, otherwise index 0. With English
        /// on, Get("recent") returns "Recent files", and Get("nope") returns "nope" in either
        /// language. Every array needs at least two entries, or the English lookup throws
        /// IndexOutOfRangeException. A null key throws, as Dictionary lookups do. A call with only
        /// a key binds to this overload, not the params one, so texts with literal braces are
        /// returned unformatted.
        /// </summary>
        public static string Get(string key) => Texts.TryGetValue(key, out string[] v) ? (English ? v[1] : v[0]) : key;

        /// <summary>
        /// Looks the text up through the single-key Get, then applies string.Format with the
        /// arguments in order. With English on, Get("tipx_page", 2, 5) gives "Page 2 of 5", and
        /// "opened" needs three arguments for {0}, {1} and {2}. Fewer arguments than placeholders
        /// throw FormatException. A missing key is used as the format string itself, so formatting
        /// applies to the key text.
        /// </summary>
        public static string Get(string key, params object[] args) => string.Format(Get(key), args);

        /// <summary>
        /// Filled by a collection initializer, which calls Add for each entry, so a repeated key
        /// throws. That happens while the static type is initialised, and every later use of
        /// Strings then fails with TypeInitializationException. Keep both languages in each entry
        /// and the same placeholders in both. The "open_filter" values follow the file dialog
        /// filter syntax: description|patterns pairs separated by "|", with patterns separated by
        /// ";". The "\n" sequences in "about" are real line breaks in the message.
        /// </summary>
        static readonly Dictionary<string, string[]> Texts = new Dictionary<string, string[]>
        {
            // toolbar tooltips
            { "tip_open", new[] { "Atidaryti", "Open" } },
            { "tipx_open", new[] { "Atidaryti Visio brėžinį (.vsd, .vdx, .vsdx) – Ctrl+O", "Open a Visio drawing (.vsd, .vdx, .vsdx) – Ctrl+O" } },
            { "tip_export", new[] { "Eksportuoti", "Export" } },
            { "tipx_export", new[] { "Išsaugoti puslapį kaip PNG ar EMF paveikslą arba nukopijuoti jį", "Save the page as a PNG or EMF picture, or copy it" } },
            { "tip_print", new[] { "Spausdinti", "Print" } },
            { "tipx_print", new[] { "Spausdinti brėžinio puslapius – Ctrl+P", "Print the drawing's pages – Ctrl+P" } },
            { "tip_zoom_out", new[] { "Mažinti", "Zoom out" } },
            { "tipx_zoom_out", new[] { "Mažinti mastelį – klavišas − arba Ctrl + pelės ratukas", "Zoom out – the − key or Ctrl + mouse wheel" } },
            { "tip_zoom_in", new[] { "Didinti", "Zoom in" } },
            { "tipx_zoom_in", new[] { "Didinti mastelį – klavišas + arba Ctrl + pelės ratukas", "Zoom in – the + key or Ctrl + mouse wheel" } },
            { "tip_fit", new[] { "Visas puslapis", "Whole page" } },
            { "tipx_fit", new[] { "Parodyti visą puslapį lange – klavišas 0", "Fit the whole page in the window – the 0 key" } },
            { "tip_zoom", new[] { "Mastelis", "Zoom" } },
            { "tipx_zoom", new[] { "Spustelėkite – tikras dydis (100 %)", "Click for actual size (100%)" } },
            { "tip_find", new[] { "Ieškoti", "Find" } },
            { "tipx_find", new[] { "Rasti figūras pagal tekstą visuose puslapiuose – Ctrl+F", "Find shapes by their text on every page – Ctrl+F" } },
            { "tip_info", new[] { "Informacija", "Information" } },
            { "tipx_info", new[] { "Rodyti arba slėpti figūros duomenis ir dokumento informaciją – F9", "Show or hide shape data and document details – F9" } },
            { "tip_theme_light", new[] { "Šviesi tema", "Light theme" } },
            { "tip_theme_dark", new[] { "Tamsi tema", "Dark theme" } },
            { "tipx_theme", new[] { "Perjungti programos spalvas (brėžinys lieka baltas)", "Switch the app's colours (the drawing stays white)" } },
            { "tip_lang", new[] { "Kalba", "Language" } },
            { "tipx_lang", new[] { "Lietuvių / English", "Lietuvių / English" } },
            { "tip_more", new[] { "Daugiau", "More" } },
            { "tipx_more", new[] { "Failų susiejimas, žurnalas, apie programą", "File types, log, about" } },

            // the "…" menu
            { "menu_png", new[] { "Išsaugoti kaip PNG…", "Save as PNG…" } },
            { "menu_emf", new[] { "Išsaugoti kaip EMF (vektorinis)…", "Save as EMF (vector)…" } },
            { "menu_png_all", new[] { "Visus puslapius kaip PNG…", "All pages as PNG…" } },
            { "menu_copy", new[] { "Kopijuoti puslapį – Ctrl+C", "Copy the page – Ctrl+C" } },
            { "menu_assoc", new[] { "Įtraukti į „Atidaryti naudojant“ (.vsd, .vdx, .vsdx)", "Add to \"Open with\" (.vsd, .vdx, .vsdx)" } },
            { "menu_logs", new[] { "Atidaryti žurnalų aplanką", "Open the log folder" } },
            { "menu_about", new[] { "Apie programą", "About" } },
            { "menu_guides", new[] { "Rodyti kreipiamąsias", "Show guides" } },
            { "menu_background", new[] { "Rodyti fono puslapius", "Show background pages" } },

            // starting screen
            { "empty_title", new[] { "Atidarykite Visio brėžinį", "Open a Visio drawing" } },
            { "empty_text", new[] { "Nutempkite failą į šį langą arba spustelėkite „Atidaryti failą“. Tinka .vsd (Visio 2000–2010), .vdx (XML) ir .vsdx (Visio 2013+), taip pat trafaretai ir šablonai. Failas niekur nesiunčiamas.",
                                     "Drop a file on this window or click Open file. Works with .vsd (Visio 2000–2010), .vdx (XML) and .vsdx (Visio 2013+), stencils and templates too. The file is not sent anywhere." } },
            { "btn_open", new[] { "Atidaryti failą", "Open file" } },
            { "recent", new[] { "Neseniai atidaryti", "Recent files" } },
            { "tipx_recent", new[] { "Atidaryti {0}", "Open {0}" } },

            // opening
            { "open_filter", new[] { "Visio brėžiniai|*.vsd;*.vdx;*.vsdx;*.vsdm;*.vss;*.vst;*.vsx;*.vtx;*.vssx;*.vssm;*.vstx;*.vstm|Visi failai|*.*",
                                     "Visio drawings|*.vsd;*.vdx;*.vsdx;*.vsdm;*.vss;*.vst;*.vsx;*.vtx;*.vssx;*.vssm;*.vstx;*.vstm|All files|*.*" } },
            { "opening", new[] { "Atidaroma {0}…", "Opening {0}…" } },
            { "opened", new[] { "{0} · {1} · {2} psl.", "{0} · {1} · {2} page(s)" } },
            { "open_failed", new[] { "Nepavyko atidaryti „{0}“: {1}", "Could not open \"{0}\": {1}" } },
            { "warn_partial", new[] { "Dalis brėžinio gali būti rodoma netiksliai ({0} pastab.). Išsamiau – informacijos skydelyje.",
                                       "Parts of the drawing may not show exactly ({0} note(s)). Details in the information panel." } },
            { "no_pages", new[] { "Brėžinyje nėra puslapių.", "The drawing has no pages." } },

            // pages / statusbar
            { "tip_page", new[] { "{0}", "{0}" } },
            { "tipx_page", new[] { "Puslapis {0} iš {1} – PgUp / PgDn", "Page {0} of {1} – PgUp / PgDn" } },
            { "tipx_bgpage", new[] { "Fono puslapis: rodomas po kitais puslapiais", "Background page: shown behind other pages" } },
            { "tip_prev", new[] { "Ankstesnis puslapis", "Previous page" } },
            { "tip_next", new[] { "Kitas puslapis", "Next page" } },
            { "status_ready", new[] { "Pasiruošęs", "Ready" } },
            { "status_size", new[] { "{0} × {1} mm", "{0} × {1} mm" } },
            { "status_hint", new[] { "Spustelėkite figūrą – jos duomenys · tempkite – slinkti · Ctrl + ratukas – mastelis",
                                      "Click a shape for its data · drag to move · Ctrl + wheel to zoom" } },

            // information panel
            { "info_shape", new[] { "Figūra", "Shape" } },
            { "info_doc", new[] { "Dokumentas", "Document" } },
            { "info_none", new[] { "Spustelėkite figūrą brėžinyje – čia bus jos tekstas ir duomenys. Alt + spustelėjimas parenka figūrą grupės viduje.",
                                    "Click a shape in the drawing to see its text and data here. Alt + click picks a shape inside a group." } },
            { "f_name", new[] { "Pavadinimas", "Name" } },
            { "f_master", new[] { "Šablono figūra", "Master" } },
            { "f_id", new[] { "ID", "ID" } },
            { "f_type", new[] { "Tipas", "Type" } },
            { "f_pos", new[] { "Padėtis", "Position" } },
            { "f_size", new[] { "Dydis", "Size" } },
            { "f_angle", new[] { "Pasukimas", "Rotation" } },
            { "f_text", new[] { "Tekstas", "Text" } },
            { "f_data", new[] { "Figūros duomenys", "Shape data" } },
            { "f_links", new[] { "Saitai", "Hyperlinks" } },
            { "f_members", new[] { "Grupėje figūrų", "Shapes in group" } },
            { "t_shape", new[] { "Figūra", "Shape" } },
            { "t_group", new[] { "Grupė", "Group" } },
            { "t_foreign", new[] { "Paveikslas ar objektas", "Picture or object" } },
            { "t_guide", new[] { "Kreipiamoji", "Guide" } },
            { "t_line", new[] { "Jungtis ar linija", "Connector or line" } },
            { "d_file", new[] { "Failas", "File" } },
            { "d_format", new[] { "Formatas", "Format" } },
            { "d_filesize", new[] { "Failo dydis", "File size" } },
            { "d_pages", new[] { "Puslapiai", "Pages" } },
            { "d_masters", new[] { "Šablono figūros", "Masters" } },
            { "d_title", new[] { "Antraštė", "Title" } },
            { "d_subject", new[] { "Tema", "Subject" } },
            { "d_creator", new[] { "Autorius", "Author" } },
            { "d_company", new[] { "Įmonė", "Company" } },
            { "d_modified", new[] { "Pakeista", "Modified" } },
            { "d_notes", new[] { "Pastabos", "Notes" } },
            { "d_page", new[] { "Šis puslapis", "This page" } },

            // find bar
            { "find_hint", new[] { "Ieškoti teksto…", "Find text…" } },
            { "find_none", new[] { "Nerasta: „{0}“", "Not found: \"{0}\"" } },
            { "find_count", new[] { "{0} iš {1}", "{0} of {1}" } },
            { "tip_find_close", new[] { "Uždaryti paiešką", "Close find" } },

            // export
            { "png_title", new[] { "Išsaugoti puslapį kaip PNG", "Save the page as PNG" } },
            { "emf_title", new[] { "Išsaugoti puslapį kaip EMF", "Save the page as EMF" } },
            { "folder_title", new[] { "Pasirinkite aplanką visų puslapių PNG failams", "Choose a folder for the PNG files of all pages" } },
            { "saved", new[] { "Išsaugota: {0}", "Saved: {0}" } },
            { "saved_many", new[] { "Išsaugota {0} failų: {1}", "Saved {0} files: {1}" } },
            { "save_failed", new[] { "Nepavyko išsaugoti: {0}", "Could not save: {0}" } },
            { "copied", new[] { "Puslapis nukopijuotas – įklijuokite jį į laišką ar dokumentą.", "Page copied – paste it into a message or a document." } },
            { "print_failed", new[] { "Nepavyko spausdinti: {0}", "Printing failed: {0}" } },
            { "print_doc", new[] { "{0} – BELSAVEL Visio Viewer", "{0} – BELSAVEL Visio Viewer" } },

            // file association
            { "assoc_done", new[] { "Įtraukta. Dešiniuoju pelės mygtuku spustelėkite Visio failą → „Atidaryti naudojant“ → BELSAVEL Visio Viewer (ten galite pažymėti ir „Visada“).",
                                    "Added. Right-click a Visio file → Open with → BELSAVEL Visio Viewer (you can tick Always there)." } },
            { "assoc_failed", new[] { "Nepavyko užregistruoti: {0}", "Could not register: {0}" } },

            // about
            { "about", new[] { "BELSAVEL Visio Viewer {0}\n\nRodo Microsoft Visio brėžinius be Visio: .vsd (Visio 2000–2010), .vdx (Visio XML) ir .vsdx (Visio 2013 ir naujesni). Failai skaitomi tik šiame kompiuteryje.\n\n© 2026 Example Software",
                                "BELSAVEL Visio Viewer {0}\n\nShows Microsoft Visio drawings without Visio: .vsd (Visio 2000–2010), .vdx (Visio XML) and .vsdx (Visio 2013 and later). Files are read on this computer only.\n\n© 2026 Example Software" } },
            { "ok", new[] { "Gerai", "OK" } },

            // update bar
            { "update_ready", new[] { "Paruošta nauja versija {0}. Ji bus įdiegta uždarius programą arba spustelėjus „Perkrauti“.",
                                       "Version {0} is ready. It installs when you close the app, or now with Restart." } },
            { "tip_restart", new[] { "Perkrauti", "Restart" } },
            { "tipx_restart", new[] { "Įdiegti naują versiją ir iš naujo atidaryti programą", "Install the new version and reopen the app" } },
        };
    }
}
