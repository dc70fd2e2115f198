/*
 * Builds the parents' consent form for online enrolment as a MigraDoc Document in one pass. The
 * blocks are appended in this order: introduction, explanatory bullets, the declaration with its
 * numbered consents, validity, signature blanks and closing notes. School-specific text comes only
 * from the shared _templateService. The revocation addressee goes through Replace, and HasValue on
 * Info.SchoolYear picks one of two validity paragraphs. Everything else is fixed text, so apart
 * from those spots the same form prints for every school.
 */
using GTP.Config;
using GTPCommon;
using MigraDoc.DocumentObjectModel;

namespace GTP.Printer;

/// <summary>
/// Builds the parental consent form (Einwilligungserklärung) for processing personal data in the
/// context of online enrollment into all-day-school activities.
/// </summary>
public class ParentConsentFormPrinter : AbstractParentDocumentPrinter
{
	public ParentConsentFormPrinter(Configuration configuration, string licenceOwner,
		SchoolInfoTemplateService templateService)
		: base(configuration, licenceOwner, templateService) { }

	/// <summary>
	/// Starts from PrepareParentDocument and the school header, then appends each block in call
	/// order, so moving a call moves that block on the page; the Document is returned unrendered
	/// for the caller to turn into PDF.
	/// </summary>
	public override Document Print(GTPOrientation orientation)
	{
		Document document = PrepareParentDocument();
		AddSchoolHeader(document);

		AddHeading1(document, "Einwilligung in die Verarbeitung personenbezogener Daten im Rahmen der Online-Anmeldung zu Ganztagsangeboten");

		AddParagraph(document, "Sehr geehrte Eltern, sehr geehrte Sorgeberechtigte,");

		// Only text passed to the Rich helpers carries **...** spans (the optional e-mail checkbox
		// also uses *...*); the plain AddParagraph calls get none. Every Rich call here passes the
		// same 11 and false arguments, and new text should match them.
		AddRichParagraph(document,
			"unsere Schule nutzt die Software „Ganztagsplaner 2.0“ zur Organisation der Ganztagsangebote. " +
			"Ergänzend bieten wir Ihnen die Möglichkeit, die Angebotswahl für Ihr Kind bequem **online** vorzunehmen. " +
			"Die Nutzung der Online-Anmeldung ist " +
			"**freiwillig** — selbstverständlich können Sie die Anmeldung alternativ auf Papier oder " +
			"im Sekretariat vornehmen; Ihrem Kind entstehen dadurch keinerlei Nachteile.",
			11, false);

		AddHeading2(document, "So funktioniert das Verfahren — und so werden die Daten Ihres Kindes geschützt");

		// These bullets state what stays in the school and what reaches the server; the privacy
		// notice repeats the same facts in more detail, so a change here should be mirrored there.
		AddRichBullet(document,
			"Die Schule verwaltet die Daten Ihres Kindes (Name, Klasse) ausschließlich **lokal auf schuleigenen Systemen**. Diese Daten verlassen die Schule nicht.", 11);
		AddRichBullet(document,
			"Für die Online-Anmeldung erhält Ihr Kind einen zufällig erzeugten, **20-stelligen Anmeldecode** (Format: XXXXX-XXXXX-XXXXX-XXXXX), den Sie per Elternbrief oder per E-Mail von der Schule erhalten.", 11);
		AddRichBullet(document,
			"Auf dem zentralen Anmeldeserver werden **keine Klarnamen** gespeichert — dort liegen ausschließlich: der pseudonyme Code (ein Code ohne Namensbezug), die gewählten Angebote (als Angebots-Nummern), die Klassenbezeichnung (z. B. „1a“) und der Zeitpunkt der Anmeldung. **Nur die Schule** kann den Code Ihrem Kind zuordnen.", 11);
		AddRichBullet(document,
			"Die Übertragung erfolgt **verschlüsselt** (HTTPS). Der Server wird von der Herstellerfirma Beispiel Software GmbH als Auftragsverarbeiter der Schule ausschließlich in **Deutschland** betrieben. Eine Weitergabe an sonstige Dritte oder eine Nutzung zu Werbezwecken findet nicht statt.", 11);
		AddRichBullet(document,
			"Nach dem Ende des Anmeldezeitraums übernimmt die Schule die Wahlen in ihr lokales System; die Angebotswahlen auf dem Server werden anschließend gelöscht. Der Anmeldecode Ihres Kindes bleibt für Folgeanmeldungen (z. B. zum Halbjahreswechsel) gespeichert, längstens bis zum Ende des Schulbesuchs oder bis zu Ihrem Widerruf. Tagesaktuelle Wahlen (Tagesangebote) werden automatisch jede Nacht gelöscht.", 11);
		AddRichParagraph(document,
			"Ausführliche Informationen zur Datenverarbeitung entnehmen Sie bitte dem beiliegenden **Informationsschreiben nach Art. 13 DSGVO**.",
			11, false);

		AddHeading2(document, "Einwilligungserklärung");
		AddRichParagraph(document, "**Angaben zum Kind:**", 11, false);
		// Each tuple pairs a label with an empty value, which leaves a blank row for parents to
		// fill in by hand.
		AddKeyValueFillTable(document,
			("Name, Vorname des Kindes:", ""),
			("Klasse:", ""));

		AddRichParagraph(document, "Hiermit willige(n) ich/wir ein, dass im Rahmen der **Online-Anmeldung zu Ganztagsangeboten**:", 11, false);
		// The labels "1." and "2." are passed explicitly, so a new consent item needs its own next
		// label.
		AddRichNumbered(document, "1.",
			"die Schule für mein/unser Kind einen pseudonymen Anmeldecode erzeugt und diesen zusammen mit der Klassenbezeichnung an den Online-Anmeldedienst (Betrieb durch Beispiel Software GmbH als Auftragsverarbeiter, Server in Deutschland) überträgt;", 11);
		AddRichNumbered(document, "2.",
			"die von mir/uns bzw. von meinem/unserem Kind online getroffenen Angebotswahlen zusammen mit dem Code und dem Zeitpunkt der Anmeldung auf dem Anmeldeserver gespeichert und der Schule zur Übernahme in ihre lokale Verwaltung bereitgestellt werden;", 11);
		// The e-mail consent is added as a checkbox line, not as a third numbered item like the
		// two consents above it.
		AddRichCheckboxLine(document,
			"*optional, nur falls von der Schule genutzt:* der Versand des Anmeldecodes an die von mir/uns angegebene E-Mail-Adresse ______________________________ über den E-Mail-Server der Schule erfolgt.", 11);

		AddRichParagraph(document,
			"**Freiwilligkeit:** Diese Einwilligung ist freiwillig. Wird sie nicht erteilt, entstehen keine Nachteile; die Anmeldung ist dann auf Papier oder persönlich im Sekretariat möglich.",
			11, false);

		// Only the addressee's contact details go through _templateService.Replace; the
		// surrounding sentences are fixed. The text points to a separate revocation notice, which
		// BuildCombinedPdf places directly after this form.
		AddRichParagraph(document,
			"**Widerrufsrecht:** Ich kann / Wir können diese Einwilligung jederzeit ohne Angabe von Gründen mit Wirkung für die Zukunft ganz oder teilweise widerrufen (Art. 7 Abs. 3 DSGVO). " +
			"Der Widerruf ist zu richten an: " + _templateService.Replace("[SCHULNAME], [ANSCHRIFT SCHULE], E-Mail: [E-MAIL SCHULE].") +
			" Durch den Widerruf wird die Rechtmäßigkeit der bis zum Widerruf erfolgten Verarbeitung nicht berührt. " +
			"Einzelheiten enthält die beiliegende Widerrufsbelehrung (Dokument 05).",
			11, false);

		// When HasValue accepts the school year, the year is concatenated as-is (not passed
		// through Replace) and limits validity to that year; otherwise the fallback text covers
		// the whole time the child attends the school.
		if (_templateService.HasValue(_templateService.Info.SchoolYear))
		{
			AddRichParagraph(document,
				"**Geltungsdauer:** Die Einwilligung gilt für das Schuljahr " + _templateService.Info.SchoolYear + ".",
				11, false);
		}
		else
		{
			AddRichParagraph(document,
				"**Geltungsdauer:** Die Einwilligung gilt für die Dauer des Besuchs unserer Schule durch das Kind, längstens bis zum Widerruf.",
				11, false);
		}

		AddHorizontalRule(document);
		AddRichParagraph(document, "**Unterschrift der/des Sorgeberechtigten:**", 11, false);
		// The two signature rows cover joint custody; the first quote below explains when a single
		// signature is enough.
		AddKeyValueFillTable(document,
			("Ort, Datum:", ""),
			("Name(n) in Druckbuchstaben:", ""),
			("Unterschrift Sorgeberechtigte/r 1:", ""),
			("Unterschrift Sorgeberechtigte/r 2:", ""));

		AddRichQuote(document,
			"Hinweis: Bei gemeinsamem Sorgerecht sollen grundsätzlich beide Sorgeberechtigten unterschreiben. " +
			"Mit seiner/ihrer Unterschrift versichert der/die allein unterzeichnende Sorgeberechtigte, " +
			"allein sorgeberechtigt zu sein oder im Einverständnis mit dem anderen Sorgeberechtigten zu handeln.", 11);

		// The student signature is only an underscore line inside this quote, not a row in the
		// table above.
		AddRichQuote(document,
			"Ab dem vollendeten 16. Lebensjahr bzw. bei entsprechender Einsichtsfähigkeit des Kindes kann zusätzlich die Unterschrift der Schülerin/des Schülers vorgesehen werden: " +
			"_______________________________________________", 11);

		AddHorizontalRule(document);

		AddRichQuote(document,
			"Verbleib: Das Original verbleibt bei der Schule (Nachweis gemäß Art. 7 Abs. 1 DSGVO); die Eltern erhalten auf Wunsch eine Kopie.", 11);

		return document;
	}
}
