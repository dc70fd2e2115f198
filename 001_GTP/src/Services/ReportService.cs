/*
 * Builds a school day-care report from student registrations and exports part of it to Excel.
 * Every public calculation first keeps only students whose class is set and not marked absent. It
 * then counts, per weekday and offering type, how many students are registered, with
 * special-education students weighted by a configured factor. It also buckets students by how many
 * distinct weekdays they attend full-day offerings, per grade and per class. The public async
 * methods wrap synchronous private calculators in Task.Run; the only shared state is the logger.
 * The Excel export reads FulltimeClassOverviewDetailed, so it needs a Report already filled by
 * CalculateReportAsync.
 */
using GTP.Config;
using GTP.Entities;
using GTP.Types;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;

namespace GTP.Services
{
	public class ReportService : IReportService
	{
		private readonly ILogger<ReportService> _logger;

		public ReportService(ILogger<ReportService> logger)
		{
			_logger = logger;
		}

		/// <summary>
		/// Runs the whole calculation on a thread-pool thread. Any exception, including one from a
		/// null configuration, is logged and rethrown to the awaiting caller.
		/// </summary>
		public async Task<Report> CalculateReportAsync(
			ObservableCollection<Student> students,
			ObservableCollection<Offering> offerings,
			ObservableCollection<SchoolClass> schoolClasses,
			Configuration configuration)
		{
			return await Task.Run(() =>
			{
				try
				{
					_logger.LogDebug("Starting report calculation with {StudentCount} students", students?.Count ?? 0);

					var report = new Report();
					// Students without a class or in an absent class are dropped here, so no table
					// below counts them. A null student collection gives an empty list, and every
					// count becomes zero.
					var allStudentsFromSchoolClasses = students?.Where(s => s.SchoolClass != null && !s.SchoolClass.Absent)?.ToList() ?? new List<Student>();

					// Looks at the class collection itself, not the filtered students, so an
					// absent class with no students still sets the flag. A null collection yields
					// false.
					report.HasAbsentSchoolClasses = schoolClasses?.Any(sc => sc.Absent) ?? false;

					// The four offering tables share one routine and differ only by offering type
					// and divisor key; the special-education weight is the same for all.
					report.LunchTime = CalculateOfferingTypeReport(allStudentsFromSchoolClasses, OfferingType.LUNCH, configuration.KeyLunch, configuration.FactorSpecialEducation);
					report.Groups = CalculateOfferingTypeReport(allStudentsFromSchoolClasses, OfferingType.GROUP_UNTIL_13, configuration.KeyGroup, configuration.FactorSpecialEducation);
					report.LearnTime = CalculateOfferingTypeReport(allStudentsFromSchoolClasses, OfferingType.LEARN_TIME, configuration.KeyLearnTime, configuration.FactorSpecialEducation);
					report.AgGroups = CalculateOfferingTypeReport(allStudentsFromSchoolClasses, OfferingType.AG, configuration.KeyAG, configuration.FactorSpecialEducation);

					report.FulltimeStudentCount = CalculateFulltimeDistribution(allStudentsFromSchoolClasses, configuration);
					// Must run after the previous line because it pivots the rows that line
					// produced.
					report.FulltimeClassOverview = CalculateFulltimeClassOverview(report.FulltimeStudentCount);

					// Calculate the detailed fulltime class overview
					report.FulltimeClassOverviewDetailed = CalculateFulltimeClassOverviewDetailed(allStudentsFromSchoolClasses, configuration);

					_logger.LogDebug("Report calculation completed successfully");
					return report;
				}
				catch (Exception ex)
				{
					_logger.LogError(ex, "Error calculating report");
					// A bare throw keeps the original stack trace after it has been logged.
					throw;
				}
			});
		}

		/// <summary>
		/// Standalone entry point for the full-day table alone, using the same absent-class filter
		/// as the full report.
		/// </summary>
		public async Task<ObservableCollection<FullTimeOverviewReportLine>> CalculateFulltimeDistributionAsync(
			ObservableCollection<Student> students,
			Configuration configuration)
		{
			return await Task.Run(() =>
			{
				var allStudentsFromSchoolClasses = students?.Where(s => s.SchoolClass != null && !s.SchoolClass.Absent)?.ToList() ?? new List<Student>();
				return CalculateFulltimeDistribution(allStudentsFromSchoolClasses, configuration);
			});
		}

		/// <summary>
		/// Standalone entry point for a single offering-type table with a caller-supplied key and
		/// weight, using the same filter as the full report.
		/// </summary>
		public async Task<ObservableCollection<ReportLine>> CalculateOfferingTypeReportAsync(
			ObservableCollection<Student> students,
			OfferingType offeringType,
			double key,
			int factorSpecialEducation)
		{
			return await Task.Run(() =>
			{
				var allStudentsFromSchoolClasses = students?.Where(s => s.SchoolClass != null && !s.SchoolClass.Absent)?.ToList() ?? new List<Student>();
				return CalculateOfferingTypeReport(allStudentsFromSchoolClasses, offeringType, key, factorSpecialEducation);
			});
		}

		/// <summary>
		/// Produces exactly five lines, one per day count 1 to 5. Students with no full-day days
		/// fall into no line. Grade columns test only the first character of the class name, so a
		/// class named "5a" adds to StudentCount but to no grade column. Example: on the 3-day
		/// line, two regular second-graders and one special-education second-grader with factor 3
		/// give SecondClassFulltime 5 and ActualStudentCount 3.
		/// </summary>
		private ObservableCollection<FullTimeOverviewReportLine> CalculateFulltimeDistribution(
			List<Student> students,
			Configuration configuration)
		{
			var fullTimeReportLines = new ObservableCollection<FullTimeOverviewReportLine>();

			for (var days = 1; days <= 5; days++)
			{
				var fulltimeStudents = students.Where(s => GetFulltimeDaysCount(s) == days).ToList();
				var reportLine = new FullTimeOverviewReportLine
				{
					DaysInFulltime = days,
					FirstClassFulltime = fulltimeStudents.Where(s => s.SchoolClass.Name?.StartsWith("1") == true).Sum(s => s.NeedsSpecialEducation ? configuration.FactorSpecialEducation : 1),
					SecondClassFulltime = fulltimeStudents.Where(s => s.SchoolClass.Name?.StartsWith("2") == true).Sum(s => s.NeedsSpecialEducation ? configuration.FactorSpecialEducation : 1),
					ThirdClassFulltime = fulltimeStudents.Where(s => s.SchoolClass.Name?.StartsWith("3") == true).Sum(s => s.NeedsSpecialEducation ? configuration.FactorSpecialEducation : 1),
					ForthClassFulltime = fulltimeStudents.Where(s => s.SchoolClass.Name?.StartsWith("4") == true).Sum(s => s.NeedsSpecialEducation ? configuration.FactorSpecialEducation : 1),
					StudentCount = fulltimeStudents.Sum(s => s.NeedsSpecialEducation ? configuration.FactorSpecialEducation : 1),
					ActualStudentCount = fulltimeStudents.Count()
				};

				// Day count over ten times the weighted count, for example 3 / 10 * 7 = 2.1. The
				// next line scales that by KeyTeacherFactor read as a percentage, so 2.1 at 50
				// gives 1.05. Both round to two decimals with midpoints away from zero.
				reportLine.TeacherFactorCount = Math.Round((reportLine.DaysInFulltime / 10d * reportLine.StudentCount), 2, MidpointRounding.AwayFromZero);
				reportLine.TeacherFactorCountRes = Math.Round(reportLine.TeacherFactorCount * (configuration.KeyTeacherFactor / 100d), 2, MidpointRounding.AwayFromZero);

				fullTimeReportLines.Add(reportLine);
			}

			return fullTimeReportLines;
		}

		/// <summary>
		/// Builds four day-by-day rows for one offering type. Weighted and raw counts are computed
		/// separately. A student with several offerings of this type on the same day counts once,
		/// because HasOfferingOnDay uses Any.
		/// </summary>
		private ObservableCollection<ReportLine> CalculateOfferingTypeReport(
			List<Student> students,
			OfferingType offeringType,
			double key,
			int factorSpecialEducation)
		{
			var reportLines = new ObservableCollection<ReportLine>();
			var totalStudents = new ReportLine
			{
				Description = "Kinder (rechnerisch)",
				Mon = students.Where(s => HasOfferingOnDay(s, offeringType, Day.MONDAY)).Sum(s => s.NeedsSpecialEducation ? factorSpecialEducation : 1),
				Tue = students.Where(s => HasOfferingOnDay(s, offeringType, Day.TUESDAY)).Sum(s => s.NeedsSpecialEducation ? factorSpecialEducation : 1),
				Wed = students.Where(s => HasOfferingOnDay(s, offeringType, Day.WEDNESDAY)).Sum(s => s.NeedsSpecialEducation ? factorSpecialEducation : 1),
				Thu = students.Where(s => HasOfferingOnDay(s, offeringType, Day.THURSDAY)).Sum(s => s.NeedsSpecialEducation ? factorSpecialEducation : 1),
				Fri = students.Where(s => HasOfferingOnDay(s, offeringType, Day.FRIDAY)).Sum(s => s.NeedsSpecialEducation ? factorSpecialEducation : 1)
			};
			// Group counts derive from the weighted totals, not the raw headcount.
			var countGroup = new ReportLine
			{
				Description = "Gruppen",
				Mon = CalculateGroupCount(totalStudents.Mon, key),
				Tue = CalculateGroupCount(totalStudents.Tue, key),
				Wed = CalculateGroupCount(totalStudents.Wed, key),
				Thu = CalculateGroupCount(totalStudents.Thu, key),
				Fri = CalculateGroupCount(totalStudents.Fri, key)
			};
			// Uses Math.Round's default banker's rounding, unlike the away-from-zero rounding in
			// the full-day lines.
			var factor = new ReportLine
			{
				Description = $"Faktor ({key})",
				Mon = Math.Round(totalStudents.Mon / key, 2),
				Tue = Math.Round(totalStudents.Tue / key, 2),
				Wed = Math.Round(totalStudents.Wed / key, 2),
				Thu = Math.Round(totalStudents.Thu / key, 2),
				Fri = Math.Round(totalStudents.Fri / key, 2)
			};
			// Raw headcount without the special-education weight, so it is at most the weighted
			// row when the factor is at least 1.
			var actualStudents = new ReportLine
			{
				Description = "Kinder (angemeldet)",
				Mon = students.Count(s => HasOfferingOnDay(s, offeringType, Day.MONDAY)),
				Tue = students.Count(s => HasOfferingOnDay(s, offeringType, Day.TUESDAY)),
				Wed = students.Count(s => HasOfferingOnDay(s, offeringType, Day.WEDNESDAY)),
				Thu = students.Count(s => HasOfferingOnDay(s, offeringType, Day.THURSDAY)),
				Fri = students.Count(s => HasOfferingOnDay(s, offeringType, Day.FRIDAY))
			};

			// Rows are added in display order (groups, factor, weighted, registered), which
			// differs from the order they were computed in.
			reportLines.Add(countGroup);
			reportLines.Add(factor);
			reportLines.Add(totalStudents);
			reportLines.Add(actualStudents);

			return reportLines;
		}

		/// <summary>
		/// Counts distinct weekdays with at least one full-day offering, so two full-day offerings
		/// on Monday count as one day. Participations with a null offering are skipped, and a null
		/// list gives 0.
		/// </summary>
		private int GetFulltimeDaysCount(Student student)
		{
			if (student.Participations == null)
				return 0;
			return student.Participations
						.Where(p => p.Offering != null && p.Offering.FullDay)
						.Select(p => p.Offering.Day)
						.Distinct()
						.Count();
		}

		/// <summary>
		/// True when any participation matches both the day and the offering type. A null
		/// participation list means no offering.
		/// </summary>
		private bool HasOfferingOnDay(Student student, OfferingType offeringType, Day day)
		{
			if (student.Participations == null)
				return false;
			return student.Participations.Any(p => p.Offering != null && p.Offering.Day == day && p.Offering.OfferingType == offeringType);
		}

		/// <summary>
		/// Divides and rounds to even, but never returns 0 for a non-zero count. Examples with key
		/// 15: 7 gives 0.47, which rounds to 0 and is raised to 1; 23 gives 1.53, which becomes 2.
		/// With key 12, 30 gives 2.5, which becomes 2 under even rounding.
		/// </summary>
		private double CalculateGroupCount(double studentCount, double key)
		{
			if (studentCount == 0)
				return 0;
			var result = Math.Round(studentCount / key);
			return (result == 0 && studentCount > 0) ? 1 : result;
		}

		/// <summary>
		/// Pivots the day-count lines into four grade rows with one column per day count, then
		/// appends a total row. A line whose DaysInFulltime is outside 1 to 5 is ignored.
		/// </summary>
		private ObservableCollection<FullTimeClassOverviewReportLine> CalculateFulltimeClassOverview(
			ObservableCollection<FullTimeOverviewReportLine> fulltimeStudentCount)
		{
			var overview = new ObservableCollection<FullTimeClassOverviewReportLine>();
			var gradeLevels = new[] { "1. Klasse", "2. Klasse", "3. Klasse", "4. Klasse" };

			for (int i = 0; i < gradeLevels.Length; i++)
			{
				var gradeLevelRow = new FullTimeClassOverviewReportLine
				{
					ClassName = gradeLevels[i],
					IsGradeLevel = true,
					IsTotalRow = false
				};

				foreach (var daysData in fulltimeStudentCount)
				{
					double value = 0;
					// The loop index selects which grade column of the day line to read, matching
					// the order of gradeLevels.
					switch (i)
					{
						case 0: value = daysData.FirstClassFulltime; break;
						case 1: value = daysData.SecondClassFulltime; break;
						case 2: value = daysData.ThirdClassFulltime; break;
						case 3: value = daysData.ForthClassFulltime; break;
					}

					switch (daysData.DaysInFulltime)
					{
						case 1: gradeLevelRow.OneDay = value; break;
						case 2: gradeLevelRow.TwoDays = value; break;
						case 3: gradeLevelRow.ThreeDays = value; break;
						case 4: gradeLevelRow.FourDays = value; break;
						case 5: gradeLevelRow.FiveDays = value; break;
					}
				}

				// Row total across the five day columns, which is the grade's weighted count of
				// students with at least one full-day day.
				gradeLevelRow.Total = gradeLevelRow.OneDay + gradeLevelRow.TwoDays +
									gradeLevelRow.ThreeDays + gradeLevelRow.FourDays + gradeLevelRow.FiveDays;

				overview.Add(gradeLevelRow);
			}

			// Column sums over the four grade rows only, since the total row is not yet in the
			// collection.
			var totalRow = new FullTimeClassOverviewReportLine
			{
				ClassName = "Gesamt",
				IsGradeLevel = false,
				IsTotalRow = true,
				OneDay = overview.Sum(x => x.OneDay),
				TwoDays = overview.Sum(x => x.TwoDays),
				ThreeDays = overview.Sum(x => x.ThreeDays),
				FourDays = overview.Sum(x => x.FourDays),
				FiveDays = overview.Sum(x => x.FiveDays)
			};
			totalRow.Total = totalRow.OneDay + totalRow.TwoDays +
							totalRow.ThreeDays + totalRow.FourDays + totalRow.FiveDays;

			overview.Add(totalRow);
			return overview;
		}

		/// <summary>
		/// Builds a grouped list: for each first character of a class name, in ascending character
		/// order, one grade row and then one row per class name, sorted ordinally. A final "Gesamt"
		/// row closes the list. Unlike the four-grade overview, any leading character forms a
		/// group, so a class "5a" or "Xa" gets its own block.
		/// </summary>
		private ObservableCollection<FullTimeClassOverviewReportLine> CalculateFulltimeClassOverviewDetailed(
			List<Student> students,
			Configuration configuration)
		{
			var detailedOverview = new ObservableCollection<FullTimeClassOverviewReportLine>();
			// Groups on the first character only, so "10a" would fall under "1" together with
			// "1a".
			var allClassesGroups = students
				.Where(s => s.SchoolClass != null && !string.IsNullOrEmpty(s.SchoolClass.Name))
				.GroupBy(s => s.SchoolClass.Name[0])
				.OrderBy(g => g.Key)
				.ToList();

			foreach (var gradeGroup in allClassesGroups)
			{
				var regularClasses = students
					.Where(s => s.SchoolClass != null && !string.IsNullOrEmpty(s.SchoolClass.Name) && s.SchoolClass.Name.StartsWith(gradeGroup.Key.ToString()))
					.Select(s => s.SchoolClass.Name)
					.Distinct()
					.OrderBy(name => name)
					.ToList();

				if (!regularClasses.Any())
					continue;

				// The label "{char}. Klasse" is later stripped back to the character by the Excel
				// export to find this grade's class rows.
				var totalRow = new FullTimeClassOverviewReportLine
				{
					ClassName = $"{gradeGroup.Key}. Klasse",
					IsGradeLevel = true,
					IsTotalRow = false
				};

				for (var days = 1; days <= 5; days++)
				{
					// Weighted sum of students in this grade whose distinct full-day day count
					// equals the loop value. GetFulltimeDaysCount is evaluated again for each day
					// value.
					var targetClassStudents = students
						.Where(s => s.SchoolClass != null && !string.IsNullOrEmpty(s.SchoolClass.Name) && s.SchoolClass.Name.StartsWith(gradeGroup.Key.ToString()) && GetFulltimeDaysCount(s) == days).Sum(s => s.NeedsSpecialEducation ? configuration.FactorSpecialEducation : 1);

					switch (days)
					{
						case 1: totalRow.OneDay = targetClassStudents; break;
						case 2: totalRow.TwoDays = targetClassStudents; break;
						case 3: totalRow.ThreeDays = targetClassStudents; break;
						case 4: totalRow.FourDays = targetClassStudents; break;
						case 5: totalRow.FiveDays = targetClassStudents; break;
					}
				}

				totalRow.Total = totalRow.OneDay + totalRow.TwoDays + totalRow.ThreeDays +
								totalRow.FourDays + totalRow.FiveDays;
				detailedOverview.Add(totalRow);

				foreach (var className in regularClasses)
				{
					var detailRow = new FullTimeClassOverviewReportLine
					{
						ClassName = className,
						IsGradeLevel = false,
						IsTotalRow = false
					};

					for (var days = 1; days <= 5; days++)
					{
						// Exact class-name match, so the class rows in a block add up to the grade
						// row above them.
						var targetClassStudents = students
							.Where(s => s.SchoolClass != null && s.SchoolClass.Name == className && GetFulltimeDaysCount(s) == days).Sum(s => s.NeedsSpecialEducation ? configuration.FactorSpecialEducation : 1);

						switch (days)
						{
							case 1: detailRow.OneDay = targetClassStudents; break;
							case 2: detailRow.TwoDays = targetClassStudents; break;
							case 3: detailRow.ThreeDays = targetClassStudents; break;
							case 4: detailRow.FourDays = targetClassStudents; break;
							case 5: detailRow.FiveDays = targetClassStudents; break;
						}
					}

					detailRow.Total = detailRow.OneDay + detailRow.TwoDays + detailRow.ThreeDays +
									detailRow.FourDays + detailRow.FiveDays;
					detailedOverview.Add(detailRow);
				}
			}

			// Sums only grade rows; adding class rows as well would count every student twice.
			var overallTotal = new FullTimeClassOverviewReportLine
			{
				ClassName = "Gesamt",
				IsGradeLevel = false,
				IsTotalRow = true,
				OneDay = detailedOverview.Where(x => x.IsGradeLevel).Sum(x => x.OneDay),
				TwoDays = detailedOverview.Where(x => x.IsGradeLevel).Sum(x => x.TwoDays),
				ThreeDays = detailedOverview.Where(x => x.IsGradeLevel).Sum(x => x.ThreeDays),
				FourDays = detailedOverview.Where(x => x.IsGradeLevel).Sum(x => x.FourDays),
				FiveDays = detailedOverview.Where(x => x.IsGradeLevel).Sum(x => x.FiveDays)
			};
			overallTotal.Total = overallTotal.OneDay + overallTotal.TwoDays + overallTotal.ThreeDays +
							overallTotal.FourDays + overallTotal.FiveDays;

			detailedOverview.Add(overallTotal);
			return detailedOverview;
		}

		/// <summary>
		/// Writes one sheet per grade row and then a combined overview sheet that is moved to the
		/// front. The workbook is saved to filePath and disposed inside the worker task, and errors
		/// are logged and rethrown.
		/// </summary>
		public async Task ExportFulltimeClassOverviewToExcelAsync(Report report, string filePath)
		{
			await Task.Run(() =>
			{
				try
				{
					_logger.LogDebug("Starting Excel export for fulltime class overview using ClosedXML");

					using (var workbook = new ClosedXML.Excel.XLWorkbook())
					{
						// Create a worksheet for each grade level
						var gradeLevels = report.FulltimeClassOverviewDetailed
							.Where(x => x.IsGradeLevel).ToList();

						// First create individual sheets for each grade level
						foreach (var gradeLevelRow in gradeLevels)
						{
							// Recovers the grade character from the label built in
							// CalculateFulltimeClassOverviewDetailed, for example "2. Klasse"
							// becomes "2". The same string names the sheet and filters its rows.
							string gradeName = gradeLevelRow.ClassName.Replace(". Klasse", "");
							var worksheet = workbook.Worksheets.Add($"{gradeName}. Klasse");

							// Set column widths
							worksheet.Column(1).Width = 15;
							// Columns 2 to 7 hold the five day counts and the row total.
							worksheet.Columns(2, 7).Width = 10;

							// Set headers
							worksheet.Cell(1, 1).Value = "Klasse";
							worksheet.Cell(1, 2).Value = "1 Tag";
							worksheet.Cell(1, 3).Value = "2 Tage";
							worksheet.Cell(1, 4).Value = "3 Tage";
							worksheet.Cell(1, 5).Value = "4 Tage";
							worksheet.Cell(1, 6).Value = "5 Tage";
							worksheet.Cell(1, 7).Value = "Summe";

							// Style header
							worksheet.Range(1, 1, 1, 7).Style.Font.Bold = true;
							worksheet.Range(1, 1, 1, 7).Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#4472C4");
							worksheet.Range(1, 1, 1, 7).Style.Font.FontColor = ClosedXML.Excel.XLColor.White;
							worksheet.Range(1, 1, 1, 7).Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;

							// Assemble detail rows for this grade level
							var detailRows = report.FulltimeClassOverviewDetailed
								.Where(x => !x.IsGradeLevel && !x.IsTotalRow && x.ClassName.StartsWith(gradeName))
								.ToList();

							// Add class detail rows
							int row = 2;
							// Class rows start at row 2 below the header, so the grade total lands
							// on the first row after the last class.
							foreach (var detailRow in detailRows)
							{
								worksheet.Cell(row, 1).Value = detailRow.ClassName;
								// Whole numbers are written as int so the cell shows 3 instead of
								// 3.0, while fractional values such as 2.5 stay as doubles.
								worksheet.Cell(row, 2).Value = detailRow.OneDay % 1 == 0 ? (int)detailRow.OneDay : detailRow.OneDay;
								worksheet.Cell(row, 3).Value = detailRow.TwoDays % 1 == 0 ? (int)detailRow.TwoDays : detailRow.TwoDays;
								worksheet.Cell(row, 4).Value = detailRow.ThreeDays % 1 == 0 ? (int)detailRow.ThreeDays : detailRow.ThreeDays;
								worksheet.Cell(row, 5).Value = detailRow.FourDays % 1 == 0 ? (int)detailRow.FourDays : detailRow.FourDays;
								worksheet.Cell(row, 6).Value = detailRow.FiveDays % 1 == 0 ? (int)detailRow.FiveDays : detailRow.FiveDays;
								worksheet.Cell(row, 7).Value = detailRow.Total % 1 == 0 ? (int)detailRow.Total : detailRow.Total;

								// Add right alignment for numeric cells
								worksheet.Range(row, 2, row, 7).Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Right;
								row++;
							}

							// Add total row for this grade level
							worksheet.Cell(row, 1).Value = $"Gesamt {gradeLevelRow.ClassName}";
							// Row values come from the precomputed grade row, not from summing the
							// cells above.
							worksheet.Cell(row, 2).Value = gradeLevelRow.OneDay % 1 == 0 ? (int)gradeLevelRow.OneDay : gradeLevelRow.OneDay;
							worksheet.Cell(row, 3).Value = gradeLevelRow.TwoDays % 1 == 0 ? (int)gradeLevelRow.TwoDays : gradeLevelRow.TwoDays;
							worksheet.Cell(row, 4).Value = gradeLevelRow.ThreeDays % 1 == 0 ? (int)gradeLevelRow.ThreeDays : gradeLevelRow.ThreeDays;
							worksheet.Cell(row, 5).Value = gradeLevelRow.FourDays % 1 == 0 ? (int)gradeLevelRow.FourDays : gradeLevelRow.FourDays;
							worksheet.Cell(row, 6).Value = gradeLevelRow.FiveDays % 1 == 0 ? (int)gradeLevelRow.FiveDays : gradeLevelRow.FiveDays;
							worksheet.Cell(row, 7).Value = gradeLevelRow.Total % 1 == 0 ? (int)gradeLevelRow.Total : gradeLevelRow.Total;

							// Bold and highlight total row
							worksheet.Range(row, 1, row, 7).Style.Font.Bold = true;
							worksheet.Range(row, 1, row, 7).Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#BDD7EE");
							worksheet.Range(row, 2, row, 7).Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Right;

							// Add borders to the entire table
							worksheet.RangeUsed().Style.Border.OutsideBorder = ClosedXML.Excel.XLBorderStyleValues.Thin;
							worksheet.RangeUsed().Style.Border.InsideBorder = ClosedXML.Excel.XLBorderStyleValues.Thin;
						}

						// Now create an overview worksheet at the beginning
						var overviewSheet = workbook.Worksheets.Add("Übersicht");
						overviewSheet.Column(1).Width = 18;
						overviewSheet.Columns(2, 7).Width = 10;

						// Set headers
						overviewSheet.Cell(1, 1).Value = "Jahrgang/Klasse";
						overviewSheet.Cell(1, 2).Value = "1 Tag";
						overviewSheet.Cell(1, 3).Value = "2 Tage";
						overviewSheet.Cell(1, 4).Value = "3 Tage";
						overviewSheet.Cell(1, 5).Value = "4 Tage";
						overviewSheet.Cell(1, 6).Value = "5 Tage";
						overviewSheet.Cell(1, 7).Value = "Summe";

						// Style header
						overviewSheet.Range(1, 1, 1, 7).Style.Font.Bold = true;
						overviewSheet.Range(1, 1, 1, 7).Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#4472C4");
						overviewSheet.Range(1, 1, 1, 7).Style.Font.FontColor = ClosedXML.Excel.XLColor.White;
						overviewSheet.Range(1, 1, 1, 7).Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;

						// Add data rows
						int rowIndex = 2;
						// Rows follow the detailed list order: each grade row, then its classes,
						// and finally the overall total.
						foreach (var line in report.FulltimeClassOverviewDetailed)
						{
							overviewSheet.Cell(rowIndex, 1).Value = line.ClassName;
							overviewSheet.Cell(rowIndex, 2).Value = line.OneDay % 1 == 0 ? (int)line.OneDay : line.OneDay;
							overviewSheet.Cell(rowIndex, 3).Value = line.TwoDays % 1 == 0 ? (int)line.TwoDays : line.TwoDays;
							overviewSheet.Cell(rowIndex, 4).Value = line.ThreeDays % 1 == 0 ? (int)line.ThreeDays : line.ThreeDays;
							overviewSheet.Cell(rowIndex, 5).Value = line.FourDays % 1 == 0 ? (int)line.FourDays : line.FourDays;
							overviewSheet.Cell(rowIndex, 6).Value = line.FiveDays % 1 == 0 ? (int)line.FiveDays : line.FiveDays;
							overviewSheet.Cell(rowIndex, 7).Value = line.Total % 1 == 0 ? (int)line.Total : line.Total;

							// The overall total is highlighted blue and grade rows grey; class
							// rows are indented instead so they read as children of the grade
							// above.
							if (line.IsTotalRow)
							{
								overviewSheet.Range(rowIndex, 1, rowIndex, 7).Style.Font.Bold = true;
								overviewSheet.Range(rowIndex, 1, rowIndex, 7).Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#BDD7EE");
							}
							else if (line.IsGradeLevel)
							{
								overviewSheet.Range(rowIndex, 1, rowIndex, 7).Style.Font.Bold = true;
								overviewSheet.Range(rowIndex, 1, rowIndex, 7).Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#D9D9D9");
							}
							else
							{
								// Only the name cell is indented; the numeric cells are
								// right-aligned below like every other row.
								overviewSheet.Cell(rowIndex, 1).Style.Alignment.Indent = 2;
							}

							// Align numbers to the right
							overviewSheet.Range(rowIndex, 2, rowIndex, 7).Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Right;
							rowIndex++;
						}

						// Add borders to the entire table
						overviewSheet.RangeUsed().Style.Border.OutsideBorder = ClosedXML.Excel.XLBorderStyleValues.Thin;
						overviewSheet.RangeUsed().Style.Border.InsideBorder = ClosedXML.Excel.XLBorderStyleValues.Thin;

						// Move the overview sheet to the first position
						overviewSheet.Position = 1;

						// Save the workbook to the given path
						workbook.SaveAs(filePath);
					}

					// Logged only after SaveAs has returned inside the using block.
					_logger.LogDebug("Excel export completed successfully");
				}
				catch (Exception ex)
				{
					_logger.LogError(ex, "Error during Excel export");
					throw;
				}
			});
		}
	}
}
