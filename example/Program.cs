/*
 * Writes four expanded draws for two respondents to a CSV file in the temp folder. It then
 * describes those draws with a model of a three-level categorical brand and a linearly coded
 * price. Finally it runs CbcTieDraws with one level constraint and prints the status, then the
 * value or the message, then the tied CSV. RunAsync writes tied.hbu and tied.csv into the same
 * folder as the draws.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using BRASATEC.Analysis.Cbc.Constraints;
using BRASATEC.Analysis.Cbc.TieDraws;
using BRASATEC.Analysis.Utilities.Providers.Draws.Csv;
using BRASATEC.Data.Abstractions;
using BRASATEC.Data.Conjoint.Attributes.Abstractions;
using BRASATEC.Data.Conjoint.Attributes.Core;
using BRASATEC.Shared.Progress.Abstractions;

// Ties a small set of utility draws to one level constraint and prints the report: brand level 1
// must be worth at least brand level 2 in every draw.
var folder = Path.Combine(Path.GetTempPath(), "brasatec-example");
// CreateDirectory does nothing when the folder already exists, so each run overwrites the same
// files.
Directory.CreateDirectory(folder);
var drawsFile = Path.Combine(folder, "draws.csv");

// Expanded effects-coded draws: the three brand levels, the price slope, then the none utility.
File.WriteAllLines(drawsFile, new[]
{
    "id,draw,fit,Brand A,Brand B,Brand C,Price,None",
    "1,1,0.61,0.8,-0.3,-0.5,-1.2,0.4",
    "1,2,0.58,-0.1,0.4,-0.3,-1.0,0.2",
    "2,1,0.72,0.2,0.5,-0.7,-0.8,-0.1",
    "2,2,0.70,0.6,0.1,-0.7,-0.9,0.0"
});

var model = new AttributeModel();
model.Add(new BRASATEC.Data.Conjoint.Attributes.Abstractions.Attribute("Brand", AttributeRankOrder.NoOrder, false, VariableType.NominalPredefined,
    new[] { new AttributeLevel("Brand A", 1), new AttributeLevel("Brand B", 2), new AttributeLevel("Brand C", 3) }));
// Key 0 goes with the brand, the first attribute added, and key 1 goes with the price.
model.AttributeCodingMethods[0] = AttributeCodingMethod.CategoricalCoding;
model.Add(new BRASATEC.Data.Conjoint.Attributes.Abstractions.Attribute("Price", AttributeRankOrder.LowestIsBest, false, VariableType.Interval,
    new[] { new AttributeLevel("$10", 10), new AttributeLevel("$15", 15), new AttributeLevel("$20", 20) }));
model.AttributeCodingMethods[1] = AttributeCodingMethod.LinearFunction;

// The using declaration keeps the provider open until the program ends, after the report has been
// read.
using var draws = new CsvFileDrawsUtilitiesProvider(drawsFile, CultureInfo.InvariantCulture, CancellationToken.None);
var tie = new CbcTieDraws(model, true, new CbcConstraint[] { new CbcLevelConstraint(1, 1, 2) });
var result = await tie.RunAsync(draws, Path.Combine(folder, "tied.hbu"), Path.Combine(folder, "tied.csv"),
    CultureInfo.InvariantCulture, new Progress<ProgressUpdate>(), CancellationToken.None);

Console.WriteLine(result.Status);
// The value is printed when it is set; otherwise the message is printed.
Console.WriteLine(result.Value ?? result.Message);
Console.WriteLine();
// tied.csv is the file RunAsync was told to write above.
Console.WriteLine(File.ReadAllText(Path.Combine(folder, "tied.csv")));
