/*
 * Checks that a DataPackage read from the shipped core folder loads without errors, hashes by
 * content alone and survives being written to another folder and read back. It also checks that an
 * invalid card type makes Load fail with a message naming that type. WithFirstCard builds modified
 * packages by rewriting only the first card of the first set.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EltaTia.Net.Protocol;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EltaTia.Tests
{
    public class DataPackageTests
    {
        private static DataPackage Shipped() => DataPackage.FromFolder(CoreData.Folder, 1);

        /// <summary>The shipped package with its first card renamed or given a type no card has.</summary>
        private static DataPackage WithFirstCard(string field, string value)
        {
            DataPackage p = Shipped();
            // The set is reparsed from its JSON text so that one field can be changed.
            var set = JObject.Parse(p.CardSets[0].Json);
            set["cards"][0][field] = value;
            // Skip(1) followed by Prepend keeps the modified set at index 0, so the order of the
            // sets is unchanged.
            var sets = p.CardSets.Skip(1).Prepend(new DataDocument(p.CardSets[0].Name, set.ToString()));
            return new DataPackage(p.Version, sets, p.Keywords, p.Decks, p.Board, p.Rules);
        }

        [Fact]
        public void ShippedDataLoadsHashesByContentAndSurvivesItsFolder()
        {
            DataPackage package = Shipped();
            GameData data = package.Load(out List<string> errors);
            Assert.Empty(errors);
            Assert.Same(package, data.Package);
            Assert.Equal(2, data.Decks.Count);
            Assert.NotEmpty(data.Cards.All);

            // Two separate reads of the same folder give the same hash, and changing only the
            // version leaves it unchanged.
            Assert.Equal(package.Hash, Shipped().Hash);
            Assert.Equal(package.Hash, package.WithVersion(4).Hash);
            // A single renamed card is enough to change the hash.
            Assert.NotEqual(package.Hash, WithFirstCard("name", "Renamed").Hash);

            string dir = Path.Combine(Path.GetTempPath(), "eltatia-package-" + Path.GetRandomFileName());
            try
            {
                package.WriteTo(dir);
                // The folder written above is read back and must match in hash, set names and deck
                // JSON.
                DataPackage back = DataPackage.FromFolder(dir, 1);
                Assert.Equal(package.Hash, back.Hash);
                Assert.Equal(package.CardSets.Select(d => d.Name), back.CardSets.Select(d => d.Name));
                Assert.Equal(package.Decks.Select(d => d.Json), back.Decks.Select(d => d.Json));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void BrokenCardSetReportsTheError()
        {
            // No card has the type "Dragon", so Load returns null and reports an error that names
            // it.
            GameData data = WithFirstCard("type", "Dragon").Load(out List<string> errors);
            Assert.Null(data);
            Assert.Contains(errors, e => e.Contains("Dragon"));
        }
    }
}
