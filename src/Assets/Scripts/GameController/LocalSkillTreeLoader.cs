/*
 * Builds the skill tree from a CSV text asset at startup. Each data row becomes a SkillNode with
 * its links, currency costs, grid position and icon, and the finished list goes to the research
 * data and to the DynamicSkillTree. Start needs a tree and a CSV before LoadFromLocalCSV runs.
 * Research unlock state is applied only after the load has registered and initialized the nodes.
 * Columns are matched by header name, so their order in the file does not matter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public class LocalSkillTreeLoader : MonoBehaviour
{
    [Header("Data Source")]
    [Tooltip("The CSV file located in your project (drag TextAsset here)")]
    public TextAsset csvFile;

    [Header("References")]
    public DynamicSkillTree skillTree;
    public Sprite defaultIcon;

    [Header("Icons")]
    [Tooltip("Sprites from a sliced sprite sheet. Index must match iconId in CSV.")]
    public Sprite[] iconSprites;

    /// <summary>
    /// Replaced by a new list on every load; the tree's allNodes is set to this same list.
    /// </summary>
    [HideInInspector] public List<SkillNode> loadedNodes = new List<SkillNode>();
    [Header("Output Data")]
    public string rootNodeId; // This is what you'll want to call in your tree init
    /// <summary>
    /// Multiplies every node position after the grid coordinates have been divided by 1.5.
    /// </summary>
    public float positionScaling = 1;

    void Start()
    {
        if (skillTree == null)
        {
            skillTree = GetComponent<DynamicSkillTree>();
        }

        if (csvFile == null)
        {
            Debug.LogError("No CSV file assigned to the loader!");
            return;
        }

        LoadFromLocalCSV();
        // Runs after the load so the tree already holds the parsed nodes when research unlock
        // state is applied.
        skillTree.SetUnlockBasedOnResearchData(GameManager.Instance.research);
    }

    public void LoadFromLocalCSV()
    {
        // Read directly from the TextAsset
        string csvData = csvFile.text;
        loadedNodes = ParseCSV(csvData);

        // With no rows that have an id, no root is chosen, nothing is registered and the tree is
        // not initialized.
        if (loadedNodes.Count == 0) return;

        // 2. FIND THE ROOT AND ASSIGN TO VARIABLE
        SkillNode upgradeNode = loadedNodes.Find(node => node.nodeName == "Tower");
        // We assign the found ID to the variable. If not found, it assigns Tree [0]'s ID.
        rootNodeId = (upgradeNode ?? loadedNodes[0]).id;

        GameManager.Instance.research.RegisterSkillNodes(loadedNodes);

        // 3. SYNC WITH THE TREE COMPONENT
        if (skillTree != null)
        {
            skillTree.allNodes = loadedNodes;
            skillTree.Init();
        }

        Debug.Log($"Successfully loaded {loadedNodes.Count} nodes. Root is: {rootNodeId}");
    }

    private List<SkillNode> ParseCSV(string csvData)
    {
        List<SkillNode> nodes = new List<SkillNode>();
        // Blank lines are dropped; because lines are split before quotes are read, a quoted field
        // cannot contain a line break.
        string[] lines = csvData.Split(new[] { "\r\n", "\r", "\n" }, System.StringSplitOptions.RemoveEmptyEntries);
        // The first line is the header, so a file with fewer than two lines yields no nodes.
        if (lines.Length < 2) return nodes;

        List<string> headers = ParseCSVLine(lines[0]);
        Dictionary<string, int> columns = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
        // Looks up a column by header name, ignoring case, and returns an empty string when the
        // header is missing or the row is shorter than that column index.
        string Field(List<string> fields, string name) =>
            columns.TryGetValue(name, out int column) && column < fields.Count ? fields[column].Trim() : string.Empty;
        // Header names are trimmed; if two headers share a name, the later column wins.
        for (int i = 0; i < headers.Count; i++) columns[headers[i].Trim()] = i;

        for (int i = 1; i < lines.Length; i++)
        {
            List<string> values = ParseCSVLine(lines[i]);
            SkillNode node = new SkillNode
            {
                id = Field(values, "id"),
                nodeName = Field(values, "displayName"),
                maxLevels = System.Math.Max(1, ParseInt(Field(values, "levels"))),
                endless = ParseBool(Field(values, "endless")),
                isUnlocked = false,
                isActive = false,
                isVisible = false,
                isVisibleHidden = false
            };

            // Rows without an id are skipped here, so they never reach the tree.
            if (string.IsNullOrEmpty(node.id)) continue;

            AddIds(Field(values, "connectedNodeIds"), node.connectedNodeIds);
            AddIds(Field(values, "secondaryConnectedNodeIds"), node.secondaryConnectedNodeIds);
            AddIds(Field(values, "visibilityConnectedNodeIds"), node.visibilityConnectedNodeIds);
            ParseCurrencies(Field(values, "currencies"), node.currencies);

            // Example: gridX 3 and gridY 3 with positionScaling 1 give (2, -2), since the y axis
            // is negated.
            float x = ParseFloat(Field(values, "gridX")) / 1.5f;
            float y = -ParseFloat(Field(values, "gridY")) / 1.5f;
            node.position = new Vector2(x, y) * positionScaling;

            // An empty or non-numeric iconId parses to 0, which picks the first sprite when the
            // array is non-empty; negative or out-of-range ids fall back to defaultIcon.
            int iconId = ParseInt(Field(values, "iconId"));
            node.icon = iconSprites != null && iconId >= 0 && iconId < iconSprites.Length
                ? iconSprites[iconId]
                : defaultIcon;

            nodes.Add(node);
        }
        return nodes;
    }

    private static void AddIds(string value, List<string> destination)
    {
        // Ids are separated by '|', trimmed and added only once; empty pieces, as in "a||b", are
        // skipped.
        if (string.IsNullOrWhiteSpace(value)) return;

        foreach (string id in value.Split('|'))
        {
            string trimmed = id.Trim();
            if (!string.IsNullOrEmpty(trimmed) && !destination.Contains(trimmed))
                destination.Add(trimmed);
        }
    }

    /// <summary>
    /// Reads "type:cost" pairs separated by '|', for example "0:50|2:10"; pieces without exactly
    /// one colon are skipped and negative costs become 0.
    /// </summary>
    private static void ParseCurrencies(string value, List<SkillNodeCurrency> destination)
    {
        if (string.IsNullOrWhiteSpace(value)) return;

        foreach (string part in value.Split('|'))
        {
            string[] fields = part.Split(':');
            if (fields.Length != 2) continue;
            destination.Add(new SkillNodeCurrency
            {
                type = CurrencyFromId(ParseInt(fields[0])),
                cost = System.Math.Max(0, ParseInt(fields[1]))
            });
        }
    }

    /// <summary>
    /// Ids defined in either CurrencyType or SkillPointType are cast straight to CurrencyType; any
    /// other id becomes Locked, which makes the node unpurchasable.
    /// </summary>
    private static CurrencyType CurrencyFromId(int id) =>
        Enum.IsDefined(typeof(CurrencyType), id) || Enum.IsDefined(typeof(SkillPointType), id)
            ? (CurrencyType)id
            : CurrencyType.Locked;

    /// <summary>
    /// Invariant culture makes parsing the same in every locale; text that does not parse yields 0.
    /// </summary>
    private static int ParseInt(string value) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result) ? result : 0;

    /// <summary>
    /// Always uses '.' as the decimal separator, whatever the locale; text that does not parse
    /// yields 0.
    /// </summary>
    private static float ParseFloat(string value) =>
        float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float result) ? result : 0f;

    /// <summary>
    /// Only text that bool.TryParse reads as true, such as "true" or "True", gives true; anything
    /// else, including an empty cell, gives false.
    /// </summary>
    private static bool ParseBool(string value) => bool.TryParse(value, out bool result) && result;

    /// <summary>
    /// Splits one line on commas outside double quotes; quotes are removed, and a doubled quote
    /// inside a quoted field becomes one literal quote. Example: a,"b,c","d""e" gives a, then b,c,
    /// then d"e.
    /// </summary>
    private static List<string> ParseCSVLine(string line)
    {
        List<string> fields = new List<string>();
        bool inQuotes = false;
        string currentField = string.Empty;
        for (int i = 0; i < line.Length; i++)
        {
            char character = line[i];
            if (character == '"')
            {
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    currentField += "\"";
                    i++;
                }
                else { inQuotes = !inQuotes; }
            }
            else if (character == ',' && !inQuotes)
            {
                fields.Add(currentField);
                currentField = string.Empty;
            }
            else { currentField += character.ToString(); }
        }
        // The last field has no trailing comma, so it is added after the loop.
        fields.Add(currentField);
        return fields;
    }
}
