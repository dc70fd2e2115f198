/*
 * Produces a fixed two-part parents' notice: first pages that explain the right to withdraw
 * consent to online registration, then, on a new page, a withdrawal form to fill in. All text is
 * literal except the school name, address, email and supervisory authority, which the template
 * service fills in by replacing bracketed placeholders. Output order is exactly the order of the
 * Add calls in Print, so moving a call moves that block in the document.
 */
using MigraDoc.DocumentObjectModel.Shapes.Charts;
using System;

namespace GTP.Printer
{
    /// <summary>
    /// Hinweisblatt zur Belehrung über das Recht zum Widerruf der Einwilligung für die
    /// Online-Anmeldung zu Ganztagsangeboten. Enthält ein Musterformular zum Widerruf.
    /// </summary>
    public class ConsentRevocationNoticePrinter : AbstractParentDocumentPrinter
    {
        /// <summary>
        /// The template service is handed to the base class and read back through _templateService
        /// for every placeholder below.
        /// </summary>
        public ConsentRevocationNoticePrinter(
                GTP.Config.Configuration configuration,
                string licenceOwner,
                SchoolInfoTemplateService templateService)
                : base(configuration, licenceOwner, templateService)
        {
        }

        /// <summary>
        /// The orientation argument is not passed on; page setup comes from PrepareParentDocument,
        /// which takes no parameters.
        /// </summary>
        public override MigraDoc.DocumentObjectModel.Document Print(GTPOrientation orientation)
        {
            var document = PrepareParentDocument();
            // The school header comes before the first heading, so it tops the first page.
            AddSchoolHeader(document);
            AddHeading1(document, "Belehrung über das Recht zum Widerruf der Einwilligung");

            // The run of underscores stays blank so parents can write in the date of their consent
            // declaration.
            AddRichParagraph(document,
                "Sie haben in die Verarbeitung personenbezogener Daten Ihres Kindes im Rahmen "
                + "der **Online-Anmeldung zu Ganztagsangeboten** eingewilligt (Einwilligungserklärung "
                + "vom ______________). Über Ihr Widerrufsrecht informieren wir Sie wie folgt:", 11);

            AddHeading2(document, "1. Widerrufsrecht");
            AddRichParagraph(document,
                "Sie können Ihre Einwilligung **jederzeit**, **ohne Angabe von Gründen** und **ohne "
                + "Einhaltung einer Frist** mit Wirkung für die Zukunft ganz oder teilweise widerrufen "
                + "(Art. 7 Abs. 3 DSGVO). Der Widerruf ist so einfach möglich wie die Erteilung der "
                + "Einwilligung.", 11);

            AddHeading2(document, "2. Form und Adressat");
            AddRichParagraph(document,
                "Der Widerruf ist an die **Schule als Verantwortliche** zu richten — nicht an die "
                + "Herstellerfirma. Es genügt eine formlose Erklärung, z. B.:", 11);
            // Both placeholders sit in one string with a comma, so a single Replace call puts name
            // and address on one bullet, between the same ** markers used for emphasis elsewhere
            // in this text.
            AddRichBullet(document, "schriftlich an: **" + _templateService.Replace("[SCHULNAME], [ANSCHRIFT SCHULE]") + "**", 11);
            // The email bullet uses its own placeholder, so the school address and email can be
            // set separately.
            AddRichBullet(document, "per E-Mail an: **" + _templateService.Replace("[E-MAIL SCHULE]") + "**", 11);
            AddRichBullet(document, "oder persönlich im Sekretariat der Schule.", 11);
            AddRichParagraph(document,
                "Bitte geben Sie zur eindeutigen Zuordnung den **Namen und die Klasse Ihres Kindes** an. "
                + "Ein Musterformular finden Sie am Ende dieses Schreibens.", 11);

            AddHeading2(document, "3. Folgen des Widerrufs");
            AddRichBullet(document,
                "Die Schule **deaktiviert den Online-Anmeldecode** Ihres Kindes und veranlasst die "
                + "**Löschung** der auf dem Anmeldeserver gespeicherten Daten (Code, Angebotswahlen, "
                + "Zeitstempel). Die Umsetzung erfolgt unverzüglich, in der Regel binnen **5 Schultagen** "
                + "nach Zugang des Widerrufs.", 11);
            AddRichBullet(document,
                "Die Anmeldung zu Ganztagsangeboten ist weiterhin **auf Papier oder persönlich im "
                + "Sekretariat** möglich. Ihrem Kind entstehen durch den Widerruf **keine Nachteile** "
                + "bei der Teilnahme am Ganztagsangebot.", 11);
            AddRichBullet(document,
                "Bereits getroffene Angebotswahlen bleiben wirksam, sofern sie vor dem Widerruf in die "
                + "lokale Verwaltung der Schule übernommen wurden; die lokale Verarbeitung in der Schule "
                + "richtet sich nach den schulrechtlichen Vorschriften und ist vom Widerruf der Einwilligung "
                + "in die Online-Anmeldung nicht umfasst.", 11);

            AddHeading2(document, "4. Rechtmäßigkeit der bisherigen Verarbeitung");
            AddRichParagraph(document,
                "Durch den Widerruf wird die **Rechtmäßigkeit der bis zum Widerruf erfolgten Verarbeitung "
                + "nicht berührt** (Art. 7 Abs. 3 Satz 2 DSGVO). Der Widerruf wirkt also nur für die "
                + "Zukunft.", 11);

            AddHeading2(document, "5. Weitere Rechte");
            // The authority placeholder is replaced in the middle of the sentence, and the closing
            // period is appended after it.
            AddRichParagraph(document,
                "Unabhängig vom Widerrufsrecht stehen Ihnen die Betroffenenrechte nach Art. 15 bis 21 "
                + "DSGVO (Auskunft, Berichtigung, Löschung, Einschränkung, Datenübertragbarkeit, "
                + "Widerspruch) sowie das Beschwerderecht bei einer Datenschutz-Aufsichtsbehörde zu "
                + "(Art. 77 DSGVO). Einzelheiten entnehmen Sie bitte der Elterninformation nach Art. 13 "
                + "DSGVO (Dokument 06). Zuständige Aufsichtsbehörde: "
                + _templateService.Replace("[ZUSTÄNDIGE LANDESDATENSCHUTZBEHÖRDE, ANSCHRIFT]") + ".", 11);

            // The rule and the page break end the notice, so the form always starts on its own
            // page and can be handed back separately.
            AddHorizontalRule(document);
            document.LastSection.AddPageBreak();

            AddHeading1(document, "Musterformular: Widerruf der Einwilligung");
            AddRichQuote(document,
                "(Bitte ausfüllen und an die Schule zurückgeben — per Post, E-Mail oder persönlich im Sekretariat.)", 11);

            AddQuote(document, "An");
            // The address block is one AddQuote per line. School name and address are replaced
            // separately here, unlike the combined bullet above.
            AddQuote(document, _templateService.Replace("[SCHULNAME]"));
            AddQuote(document, _templateService.Replace("[ANSCHRIFT SCHULE]"));
            // The form title repeats the subject in bold markup, so the returned sheet stands on
            // its own.
            AddRichQuote(document, "**Widerruf der Einwilligung — Online-Anmeldung Ganztagsangebote**", 11);
            AddRichQuote(document,
                "Hiermit widerrufe(n) ich/wir die am ______________ erteilte Einwilligung in die "
                + "Verarbeitung personenbezogener Daten im Rahmen der Online-Anmeldung zu "
                + "Ganztagsangeboten", 11);
            AddRichQuote(document,
                "für das Kind: _______________________________________________ Klasse: ____________", 11);
            // Two checkbox lines let parents tick full or partial withdrawal; the partial line has
            // a blank for the details.
            AddCheckboxLine(document, "vollständig");
            AddCheckboxLine(document, "teilweise, nämlich: _______________________________________________");
            AddRichQuote(document,
                "Mir/Uns ist bekannt, dass die Rechtmäßigkeit der bis zum Widerruf erfolgten Verarbeitung "
                + "unberührt bleibt und die Anmeldung künftig auf Papier oder im Sekretariat erfolgen "
                + "kann.", 11);
            // The last three lines are plain quotes with blanks for place and date, printed names
            // and signature.
            AddQuote(document, "Ort, Datum: _______________________________");
            AddQuote(document, "Name(n) in Druckbuchstaben: _______________________________");
            AddQuote(document, "Unterschrift(en) der/des Sorgeberechtigten: _______________________________");

            return document;
        }
    }
}
