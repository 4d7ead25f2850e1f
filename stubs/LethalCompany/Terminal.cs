// Stand-in for the game's terminal: keywords, nouns and nodes, the group credits, and a typed line turned into the node it shows.
// Terminal.TypeLine is a stand-in-only call for the host driver: a player typing into the terminal. A confirmed buy
// node of an unlockable takes its price from the group credits and spawns the unlockable on the ship.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

public class TerminalNode : ScriptableObject
{
    public string displayText;
    public bool clearPreviousText;
    public int maxCharactersToType;
    public int itemCost;
    public int shipUnlockableID = -1;
    public bool buyUnlockable;
    public bool isConfirmationNode;
    public CompatibleNoun[] terminalOptions = new CompatibleNoun[0];
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public bool isVerb;
    public CompatibleNoun[] compatibleNouns = new CompatibleNoun[0];
    public TerminalKeyword defaultVerb;
    public TerminalNode specialKeywordResult;
}

[Serializable]
public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;

    public CompatibleNoun(TerminalKeyword noun, TerminalNode result) { this.noun = noun; this.result = result; }
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
}

public class Terminal : NetworkBehaviour
{
    public int groupCredits;
    public int numberOfItemsInDropship;
    public TerminalNodesList terminalNodes;
    TerminalNode currentNode;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { }

    public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip)
    {
        groupCredits = newGroupCredits;
        numberOfItemsInDropship = numItemsInShip;
    }

    TerminalKeyword Keyword(string word) => terminalNodes.allKeywords.FirstOrDefault(k => k.word == word);

    /// <summary>Stand-in only: the text the terminal shows for a typed line.</summary>
    public string TypeLine(string line)
    {
        var words = line.Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var first = words.Length > 0 ? Keyword(words[0]) : null;
        TerminalNode node = null;
        if (first != null && currentNode != null && currentNode.isConfirmationNode)
            node = currentNode.terminalOptions.FirstOrDefault(n => n.noun == first)?.result;
        if (node == null && first != null && first.isVerb && words.Length > 1)
            node = first.compatibleNouns.FirstOrDefault(n => n.noun.word == words[1])?.result;
        else if (node == null && first != null && !first.isVerb)
            node = first.specialKeywordResult ?? first.defaultVerb?.compatibleNouns.FirstOrDefault(n => n.noun == first)?.result;
        currentNode = node;
        if (node == null) return "Nothing to do with that.\n\n";
        if (node.buyUnlockable)
        {
            groupCredits -= node.itemCost;
            StartOfRound.Instance.SpawnUnlockable(node.shipUnlockableID);
        }
        return TextPostProcess(node.displayText);
    }

    string TextPostProcess(string text)
    {
        var buy = Keyword("buy");
        var upgrades = buy.compatibleNouns.Select(n => n.result).Distinct().Where(n => n.shipUnlockableID >= 0)
            .Select(n => $"* {StartOfRound.Instance.unlockablesList.unlockables[n.shipUnlockableID].unlockableName}: ${n.itemCost}");
        return text.Replace("[unlockablesSelectionList]", string.Join("\n", upgrades)).Replace("[playerCredits]", "$" + groupCredits);
    }
}
