/*
 * Builds the Art. 13 GDPR information letter for parents as a MigraDoc Document. Its sections
 * follow the article's points in order: controller, data protection officer, purposes and legal
 * bases, data categories, recipients, third countries, retention, rights, complaints,
 * voluntariness and automated decisions. School details come from _templateService.Replace on
 * bracketed tokens. Three HasValue checks decide whether the school board line, the named law
 * basis and the authority's website appear. The fixed statements overlap with the consent form and
 * must say the same things.
 */
using GTP.Config;
using GTPCommon;
using MigraDoc.DocumentObjectModel;

namespace GTP.Printer;

/// <summary>
/// Builds the parent privacy notice (Art. 13 DSGVO) for the online enrollment into
/// all-day-school activities.
/// </summary>
public class ParentPrivacyNoticePrinter : AbstractParentDocumentPrinter
{
	public ParentPrivacyNoticePrinter(Configuration configuration, string licenceOwner,
		SchoolInfoTemplateService templateService)
		: base(configuration, licenceOwner, templateService) { }

	/// <summary>
	/// Follows the same build pattern as the consent form: PrepareParentDocument, the school
	/// header, then blocks appended in call order, and the unrendered Document returned.
	/// </summary>
	public override Document Print(GTPOrientation orientation)
	{
		Document document = PrepareParentDocument();
		AddSchoolHeader(document);

		AddHeading1(document, "Information über die Verarbeitung personenbezogener Daten bei der Online-Anmeldung zu Ganztagsangeboten (Art. 13 DSGVO)");

		AddParagraph(document, "Sehr geehrte Eltern, sehr geehrte Sorgeberechtigte,");
		AddRichParagraph(document,
			"mit diesem Schreiben informieren wir Sie gemäß Art. 13 der Datenschutz-Grundverordnung (DSGVO) darüber, welche personenbezogenen Daten im Rahmen der **Online-Anmeldung zu Ganztagsangeboten** verarbeitet werden, zu welchen Zwecken dies geschieht und welche Rechte Ihnen zustehen.",
			11, false);

		// Section numbers are part of the heading strings, so inserting or removing a section
		// means renumbering the following headings by hand; the closing request in section 8
		// refers back to section 1 by number.
		AddHeading2(document, "1. Verantwortlicher (Art. 13 Abs. 1 lit. a DSGVO)");
		AddParagraph(document, "Verantwortlich für die Datenverarbeitung ist die Schule:");
		// Each contact detail is its own quote and goes through Replace separately, so the printed
		// text depends on how the service fills in each bracketed token.
		AddQuote(document, _templateService.Replace("[SCHULNAME]"));
		AddQuote(document, _templateService.Replace("[ANSCHRIFT SCHULE]"));
		AddQuote(document, _templateService.Replace("Telefon: [TELEFON SCHULE] · E-Mail: [E-MAIL SCHULE]"));
		AddQuote(document, _templateService.Replace("vertreten durch die Schulleitung: [NAME SCHULLEITUNG]"));
		// The check reads Info.SchoolBoard directly, while the printed line comes from Replace on
		// its own token; when HasValue is false, the whole line, including its *...* wrapper, is
		// left out.
		if (_templateService.HasValue(_templateService.Info.SchoolBoard))
		{
			AddRichQuote(document,
				"*[Soweit der Schulträger (mit-)verantwortlich ist: " + _templateService.Replace("[SCHULTRÄGER, ANSCHRIFT]") + ".]*",
				11);
		}

		AddHeading2(document, "2. Datenschutzbeauftragte/r (Art. 13 Abs. 1 lit. b DSGVO)");
		AddParagraph(document, "Sie erreichen die behördliche Datenschutzbeauftragte / den behördlichen Datenschutzbeauftragten der Schule unter:");
		// The officer's name and contact details go through one Replace call, so both print in a
		// single quote.
		AddQuote(document, _templateService.Replace("[NAME/FUNKTION DSB DER SCHULE], [KONTAKTDATEN DSB DER SCHULE]"));

		AddHeading2(document, "3. Zwecke und Rechtsgrundlagen der Verarbeitung (Art. 13 Abs. 1 lit. c DSGVO)");
		AddRichParagraph(document,
			"**Zwecke:** Bereitstellung einer freiwilligen Online-Anmeldung zu Ganztagsangeboten (Wochenwahl durch die Eltern, ggf. Tageswahl durch die Kinder), Verwaltung der Angebotswahlen, Organisation des Ganztagsbetriebs" +
			" sowie — sofern die Schule diese Funktion nutzt — Bereitstellung von Dokumenten der Schule für Sie als Eltern („Dokumente“-Bereich, z. B. Elternbriefe und Formulare).",
			11, false);
		AddRichParagraph(document, "**Rechtsgrundlagen:**", 11, false);

		// These bullets separate consent for the online part from public-task processing for local
		// administration and connection logs; the consent bullet names the consent form as
		// document 04.
		AddRichBullet(document,
			"**Online-Anmeldung:** Ihre Einwilligung nach **Art. 6 Abs. 1 lit. a DSGVO** (Einwilligungserklärung, Dokument 04). Die Nutzung ist freiwillig; ohne Einwilligung ist die Anmeldung auf Papier oder im Sekretariat möglich.",
			11);
		// Both branches build the same sentence and differ only in the bracketed SchoolLawBasis,
		// which is inserted raw rather than through Replace. With a value of "X", the text reads
		// "... des Landes <Replace result> (X) i. V. m. Art. 6 ..."; with no value, the
		// parentheses are dropped entirely.
		var lawBasis = _templateService.HasValue(_templateService.Info.SchoolLawBasis)
			? "die einschlägigen schulrechtlichen Vorschriften des Landes " + _templateService.Replace("[BUNDESLAND]") + " (" + _templateService.Info.SchoolLawBasis + ") i. V. m. Art. 6 Abs. 1 lit. e DSGVO."
			: "die einschlägigen schulrechtlichen Vorschriften des Landes " + _templateService.Replace("[BUNDESLAND]") + " i. V. m. Art. 6 Abs. 1 lit. e DSGVO.";
		AddRichBullet(document, "**Schulische Verwaltung des Ganztagsbetriebs (lokal):** " + lawBasis, 11);
		AddRichBullet(document, "**Technische Verbindungsdaten beim Aufruf der Anmeldeseite** (z. B. IP-Adresse in kurzlebigen Server-Logs): Art. 6 Abs. 1 lit. e DSGVO i. V. m. den schulrechtlichen Vorschriften — die Verarbeitung ist zur Gewährleistung des sicheren technischen Betriebs erforderlich.", 11);

		AddHeading2(document, "4. Welche Daten werden verarbeitet?");
		// Local data and server data are listed in separate paragraphs; the server list names the
		// same four items as the consent form and must stay identical to it.
		AddRichParagraph(document,
			"**Lokal in der Schule** (verlassen die Schule nicht): Name, Vorname und Klasse Ihres Kindes, die Zuordnung des Anmeldecodes zu Ihrem Kind, ggf. Ihre E-Mail-Adresse für den Versand des Elternbriefs (Versand über den schuleigenen E-Mail-Server).",
			11, false);
		AddRichParagraph(document,
			"**Auf dem zentralen Anmeldeserver** (Betrieb in Deutschland): ausschließlich ein zufällig erzeugter, **20-stelliger pseudonymer Anmeldecode** (ein Code ohne Namensbezug), die **gewählten Angebote** (als Angebots-Nummern), die **Klassenbezeichnung** (z. B. „1a“) und der **Zeitpunkt** der Anmeldung. **Es werden keine Namen, Geburtsdaten oder Adressen auf dem Server gespeichert.** Nur die Schule kann den Code Ihrem Kind zuordnen. Beim Aufruf der Anmeldeseite fallen zudem kurzzeitig technische Verbindungsdaten (z. B. IP-Adresse) an, wie bei jedem Webseitenbesuch.",
			11, false);

		// This paragraph is printed for every school; the condition about the documents area is
		// stated in the wording and not checked in code.
		AddRichParagraph(document,
			"**Sofern die Schule den „Dokumente“-Bereich nutzt**, zusätzlich: die von der Schule freigegebenen Dokumente. Allgemeine Dokumente (z. B. Elternbriefe an alle, Formulare) enthalten keinen Bezug zu einzelnen Kindern. **Dokumente, die nur Ihr Kind betreffen, werden bereits in der Schule verschlüsselt** und liegen auf dem Server ausschließlich in verschlüsselter Form vor — dort sind sie nicht im Klartext lesbar; die Entschlüsselung erfolgt erst in Ihrem Browser. Für den Zugang zu kindbezogenen Dokumenten wird ein Bestätigungsverfahren per E-Mail genutzt: Auf dem Server ist dafür **nicht Ihre E-Mail-Adresse** gespeichert, sondern nur eine nicht umkehrbare Prüfsumme; die von Ihnen beim Zugriff eingegebene Adresse wird ausschließlich für den Versand des Bestätigungs-Links verwendet und nicht gespeichert.",
			11, false);

		AddHeading2(document, "5. Empfänger der Daten (Art. 13 Abs. 1 lit. e DSGVO)");
		// The recipients are fixed text and do not come from _templateService, so they print the
		// same for every school.
		AddRichBullet(document,
			"**Beispiel Software GmbH, Musterweg 1, 12345 Musterstadt** — Hersteller der Software, betreibt den Online-Anmeldedienst als **Auftragsverarbeiter** der Schule auf Grundlage eines Vertrages nach Art. 28 DSGVO. Beispiel Software GmbH verarbeitet die (pseudonymen) Daten ausschließlich nach Weisung der Schule.",
			11);
		AddRichBullet(document,
			"Der von Beispiel Software GmbH eingesetzte Hosting-Anbieter (STRATO GmbH, Rechenzentren in Deutschland) als Unterauftragnehmer.",
			11);
		AddRichBullet(document,
			"Die für die technische Wartung und Betreuung des Anmeldedienstes eingesetzte **LMIS AG** (Osnabrück, Deutschland) als Unterauftragnehmer — sie erhält nur im Rahmen konkreter Wartungs- und Störungsfälle Zugriff auf die (pseudonymen) Daten, ausschließlich nach Weisung.",
			11);
		AddRichBullet(document,
			"Eine Übermittlung an sonstige Dritte findet nicht statt. Die Daten werden nicht zu Werbezwecken genutzt.",
			11);

		AddHeading2(document, "6. Übermittlung in Drittländer (Art. 13 Abs. 1 lit. f DSGVO)");
		AddRichParagraph(document,
			"Eine Übermittlung in Länder außerhalb der EU/des EWR findet **nicht** statt. Sämtliche Server stehen in **Deutschland**.",
			11, false);

		AddHeading2(document, "7. Speicherdauer (Art. 13 Abs. 2 lit. a DSGVO)");
		// These bullets repeat the consent form's deletion statements; the 15-minute link expiry
		// and the nightly deletion are stated here only as text.
		AddRichBullet(document,
			"**Angebotswahlen auf dem Server:** Speicherung nur für die Dauer des Anmeldezeitraums; nach Übernahme der Wahlen in die schulische Verwaltung werden die Anmeldungen auf dem Server gelöscht (spätestens zum Schuljahresende).",
			11);
		AddRichBullet(document,
			"**Tageswahlen** (sofern die Schule dieses Verfahren nutzt): automatische Löschung **jede Nacht um 0:00 Uhr**.",
			11);
		AddRichBullet(document,
			"**Anmeldecodes:** bleiben für Folgeanmeldungen (z. B. Halbjahreswechsel) gespeichert, längstens für die Dauer des Schulbesuchs Ihres Kindes bzw. bis zum Widerruf Ihrer Einwilligung.",
			11);
		AddRichBullet(document,
			"**Dokumente im „Dokumente“-Bereich:** bis die Schule die Freigabe zurückzieht, längstens bis zum Ende des Schulbesuchs Ihres Kindes. Bestätigungs-Links für kindbezogene Dokumente verfallen nach 15 Minuten bzw. nach einmaliger Nutzung.",
			11);
		// Only the state name in this bullet comes from Replace; the legal-basis sentence uses the
		// same token, so both print the same state.
		AddRichBullet(document,
			"**Lokale Daten in der Schule:** Aufbewahrung nach den schulrechtlichen Aufbewahrungsbestimmungen des Landes " + _templateService.Replace("[BUNDESLAND]") + ".",
			11);

		AddHeading2(document, "8. Ihre Rechte (Art. 13 Abs. 2 lit. b und c DSGVO)");
		AddParagraph(document, "Ihnen stehen gegenüber der Schule folgende Rechte zu:");
		// There is one bullet per right, each ending with a comma, so the list reads as one
		// sentence that continues from the lead-in paragraph.
		AddRichBullet(document, "**Auskunft** über die verarbeiteten Daten (Art. 15 DSGVO),", 11);
		AddRichBullet(document, "**Berichtigung** unrichtiger Daten (Art. 16 DSGVO),", 11);
		AddRichBullet(document, "**Löschung** (Art. 17 DSGVO),", 11);
		AddRichBullet(document, "**Einschränkung der Verarbeitung** (Art. 18 DSGVO),", 11);
		AddRichBullet(document, "**Datenübertragbarkeit** (Art. 20 DSGVO),", 11);
		AddRichBullet(document, "**Widerspruch** gegen Verarbeitungen, die auf Art. 6 Abs. 1 lit. e DSGVO beruhen (Art. 21 DSGVO),", 11);
		// The revocation bullet refers to the separate revocation notice, which BuildCombinedPdf
		// places between the consent form and this letter.
		AddRichBullet(document, "**Widerruf der Einwilligung** jederzeit mit Wirkung für die Zukunft (Art. 7 Abs. 3 DSGVO); die Rechtmäßigkeit der bis zum Widerruf erfolgten Verarbeitung bleibt unberührt. Einzelheiten enthält die Widerrufsbelehrung (Dokument 05).", 11);
		AddParagraph(document, "Bitte richten Sie Anträge an die Schule (Kontaktdaten unter Ziffer 1).");

		AddHeading2(document, "9. Beschwerderecht bei der Aufsichtsbehörde (Art. 13 Abs. 2 lit. d DSGVO)");
		AddParagraph(document,
			"Sie haben das Recht, sich bei einer Datenschutz-Aufsichtsbehörde zu beschweren, wenn Sie der Ansicht sind, dass die Verarbeitung der Daten Ihres Kindes gegen die DSGVO verstößt. Zuständig ist:");
		// The authority's name and address always print; the website quote is added only when
		// HasValue accepts Info.SupervisoryAuthorityWebsite, although its text comes from Replace
		// on a separate token.
		AddQuote(document, _templateService.Replace("[ZUSTÄNDIGE LANDESDATENSCHUTZBEHÖRDE]"));
		AddQuote(document, _templateService.Replace("[ANSCHRIFT AUFSICHTSBEHÖRDE]"));
		if (_templateService.HasValue(_templateService.Info.SupervisoryAuthorityWebsite))
		{
			AddQuote(document, _templateService.Replace("[WEBSEITE/KONTAKT AUFSICHTSBEHÖRDE]"));
		}

		AddHeading2(document, "10. Freiwilligkeit der Bereitstellung (Art. 13 Abs. 2 lit. e DSGVO)");
		AddRichParagraph(document,
			"Die Nutzung der Online-Anmeldung ist **freiwillig**. Sie sind weder gesetzlich noch vertraglich verpflichtet, die Daten auf diesem Weg bereitzustellen. Ohne Einwilligung erfolgt die Anmeldung auf Papier oder persönlich im Sekretariat — ohne Nachteile für Ihr Kind.",
			11, false);

		AddHeading2(document, "11. Automatisierte Entscheidungsfindung (Art. 13 Abs. 2 lit. f DSGVO)");
		AddRichParagraph(document,
			"Eine automatisierte Entscheidungsfindung einschließlich Profiling findet **nicht** statt. Die serverseitige Prüfung voller Gruppen („Gruppe voll“) ist eine reine Kapazitätsprüfung; über die Platzvergabe entscheidet die Schule.", 11, false);

		// The sign-off reuses the [NAME SCHULLEITUNG] and [SCHULNAME] tokens from the controller
		// block in section 1.
		AddHorizontalRule(document);
		AddParagraph(document, "Mit freundlichen Grüßen");
		AddParagraph(document, _templateService.Replace("[NAME SCHULLEITUNG]"));
		AddParagraph(document, _templateService.Replace("Schulleitung, [SCHULNAME]"));
		// The attachment line names the other two documents of the bundle by their document
		// numbers.
		AddRichQuote(document, "Anlagen: Einwilligungserklärung (Dokument 04), Widerrufsbelehrung (Dokument 05)", 11);

		return document;
	}
}
