using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EltaTia.Client.Data;

namespace EltaTia.Client.Unity.Content
{
    /// <summary>
    /// Loads the game's content through the one loader of the client (<see cref="GameDataLoader"/>):
    /// from a core data folder, or from the content asset of a built game. Either way the board
    /// positions and the German text come from the asset.
    /// </summary>
    public static class ContentLoader
    {
        public const string BoardFile = "board.json";

        /// <summary>
        /// A core data folder: Cards/*.json, Decks/*.json, Keywords/keywords.json and the board
        /// layout beside them. Null, with the errors, when it does not load.
        /// </summary>
        public static LoadedContent FromFiles(string root, GameContent asset, out List<string> errors)
        {
            if (asset == null)
            {
                errors = new List<string> { MissingAsset };
                return null;
            }
            ContentTexts texts;
            try
            {
                texts = GameDataLoader.ReadCoreData(root, File.ReadAllText(Path.Combine(root, BoardFile)),
                    asset.positions?.text, asset.german?.text);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                errors = new List<string> { root + ": " + e.Message };
                return null;
            }
            return GameDataLoader.Load(texts, out errors);
        }

        /// <summary>The content asset alone, as a built game has it. Null, with the errors, when it does not load.</summary>
        public static LoadedContent FromAsset(GameContent asset, out List<string> errors)
        {
            if (asset == null)
            {
                errors = new List<string> { MissingAsset };
                return null;
            }
            // The file names are the data folder's, so the package hashes as the one a server builds from it.
            return GameDataLoader.Load(new ContentTexts
            {
                CardSets = asset.cardFiles.Select(t => t.text).ToList(),
                CardSetNames = asset.cardFiles.Select(t => t.name + ".json").ToList(),
                Keywords = asset.keywords?.text,
                Board = asset.board?.text,
                Positions = asset.positions?.text,
                German = asset.german?.text,
                Decks = asset.decks.Select(t => t.text).ToList(),
                DeckNames = asset.decks.Select(t => t.name + ".json").ToList(),
            }, out errors);
        }

        private const string MissingAsset = "the game content (Resources/EltaTia/GameContent) is missing";
    }
}
