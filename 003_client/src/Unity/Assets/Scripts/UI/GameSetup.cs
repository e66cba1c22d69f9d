/*
 * Holds both sides' names and decks for a new game; an optional bot level replaces one side.
 */
using EltaTia.Bot;
using EltaTia.Core.Data;

namespace EltaTia.Client.Unity.UI
{
    // 开局配置：双方名字与牌组；设了 Computer 则一侧换成电脑。
    public sealed class GameSetup
    {
        public BotLevel? Computer;                 // 设了：一侧换成电脑，取该难度
        public string[] Names = new string[2];
        public DeckList[] Decks = new DeckList[2];
    }
}
