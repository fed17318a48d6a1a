/*
 * Builds and drives a skill tree UI: it indexes SkillNode data by id, mirrors links so they run
 * both ways, derives a deduplicated edge list, spawns an icon per node and a line per edge, then
 * works out which nodes are unlocked, fully visible or shown hidden. Init must run these steps in
 * order, since edges need the dictionary and visuals need the edges. RefreshUnlockState is run
 * again after research data changes or refunds. Newly shown nodes and lines are held back and
 * revealed by animating lines outward from nodes already on screen, and each finished reveal
 * chains into the next. Refunds cascade, removing bought nodes that lose their path to the root or
 * their secondary sources.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;


public class DynamicSkillTree : MonoBehaviour
{
    /// <summary>
    /// Static handle assigned in Awake; with several instances the last one to wake wins.
    /// </summary>
    public static DynamicSkillTree Instance;

    [Header("Tree Settings")]
    [HideInInspector]
    public List<SkillNode> allNodes = new List<SkillNode>();

    [Header("Prefabs")]
    public SkillNodeIcon nodeIconPrefab;
    public SkillTreeLine linePrefab;
    public UnityEngine.UI.Button continueButton;

    [Header("Layout Physics")]
    public int seed = 12345;
    public float initialSpreadRadius = 300f;
    public float attractionStrength = 1.2f;
    public float repulsionStrength = 200f;
    public float centerRepulsionStrength = 80f;
    /// <summary>
    /// Numerator of the push in GetLineCrossingForce: at distance 30 from a line, 150 / 30 gives a
    /// force of 5.
    /// </summary>
    public float lineCrossingPenalty = 150f;
    public float noiseStrength = 2f;
    /// <summary>
    /// Range within which GetLineCrossingForce pushes a node off a line; at or beyond it the force
    /// is zero.
    /// </summary>
    public float minDistance = 120f;
    public float optimalLinkDistance = 180f;
    public float damping = 0.88f;
    public float maxMoveStep = 50f;
    public int spreadIterations = 60;
    public int compactIterations = 60;

    [Header("Visual Settings")]
    public Color connectionColor = Color.white;
    public float connectionWidth = 0.1f;
    [Tooltip("World-space units revealed per second for background connections.")]
    [Min(0.01f)]
    public float backgroundRevealSpeed = 2.67f;
    public int upgradeCount;

    [HideInInspector]
    private Dictionary<string, SkillNode> nodeDict = new Dictionary<string, SkillNode>();
    [HideInInspector]
    private List<SkillTreeLine> connections = new List<SkillTreeLine>();
    /// <summary>
    /// One entry per undirected link; the line slot is null after BuildEdgeList until CreateVisuals
    /// fills it, hence the null checks in the loops.
    /// </summary>
    private List<(SkillNode from, SkillNode to, SkillTreeLine line)> edges =
        new List<(SkillNode, SkillNode, SkillTreeLine)>();

    [Header("Debug")]
    public bool debugShowAll = false;
    [Tooltip("Allows purchasable skills to be bought without checking or spending currency.")]
    public bool debugFreeSkills = false;
    /// <summary>
    /// Inspector toggle polled in Update; setting it runs RegenerateTree once and clears itself.
    /// </summary>
    public bool simulate = false;

    /// <summary>
    /// Chosen in InitializeNodes; always counts as unlocked, can never be refunded, and is the
    /// start of the root-distance and tower-path searches.
    /// </summary>
    private SkillNode rootNode;

    private void Awake()
    {
        Instance = this;
        // Ensures a SkillTreeNodeController sits on the same object, adding one if absent.
        if (GetComponent<SkillTreeNodeController>() == null)
            gameObject.AddComponent<SkillTreeNodeController>();
    }

    /// <summary>
    /// Order matters: nodes must be in nodeDict before ids resolve to references, edges need the
    /// dictionary, lines need the edges, and unlock state needs the spawned icons.
    /// </summary>
    public void Init()
    {
        InitializeNodes();
        BuildNodeRelationships();
        BuildEdgeList();
        CreateVisuals();
        RefreshUnlockState();
    }

    // Align relationships in both directions in case filled unlockedBy data is unidirectional.
    private void BuildNodeRelationships()
    {
        // First pass lets each node resolve its ids into references through nodeDict; the second
        // pass then mirrors every link onto the other end.
        foreach (var node in nodeDict.Values)
            node.BuildRelationships(nodeDict);

        foreach (var node in nodeDict.Values)
        {
            // Iterates a snapshot so adding to a neighbour's list cannot disturb this loop, even
            // when the neighbour is the node itself.
            foreach (var child in new List<SkillNode>(node.connectedNodes))
                if (!child.connectedNodes.Contains(node))
                    child.connectedNodes.Add(node);
            foreach (var child in new List<SkillNode>(node.secondaryConnectedNodes))
                if (!child.secondaryConnectedNodes.Contains(node))
                    child.secondaryConnectedNodes.Add(node);
        }
    }

    void Update()
    {
        if (simulate)
        {
            simulate = false;

            // Run the layout calculation
            RegenerateTree();
        }
    }

    public void SetUnlockBasedOnResearchData(ResearchData data)
    {
        // Active means bought in the research data; unlock and visibility are then derived from
        // it.
        foreach (var node in nodeDict.Values)
            node.isActive = data.IsSkillNodeActive(node.id);

        RefreshUnlockState();
    }

    /// <summary>
    /// Recomputes unlock and visibility flags from isActive, then decides which icons and lines
    /// appear at once and which wait for an animated reveal. What was on screen before the call is
    /// captured first, so only newly shown items are animated.
    /// </summary>
    public void RefreshUnlockState()
    {
        // A node counts as previously shown only if it was flagged displayable and its icon was
        // active.
        var wasDisplayed = new Dictionary<SkillNode, bool>();
        foreach (var n in nodeDict.Values)
            wasDisplayed[n] = (n.isVisible || n.isVisibleHidden) &&
                              n.nodeObject != null && n.nodeObject.gameObject.activeSelf;

        foreach (var n in nodeDict.Values)
        {
            bool isRoot = n == rootNode;
            // A node unlocks if it is bought, is the root, touches a bought node, or, only when it
            // has no primary links, has all its secondary sources bought. With secondary sources A
            // and B, only A bought leaves it locked; both bought unlock it.
            bool hasActiveConnection = n.connectedNodes.Exists(other => other.isActive);
            bool hasActiveSecondarySource =
                n.connectedNodes.Count == 0 &&
                n.secondaryConnectedNodes.Count > 0 &&
                n.secondaryConnectedNodes.TrueForAll(other => other.isActive);

            n.isUnlocked = n.isActive || isRoot || hasActiveConnection || hasActiveSecondarySource;
            n.isVisible = n.isUnlocked;
            // The hidden flag is reset here and rebuilt below from the bought nodes.
            n.isVisibleHidden = false;
        }

        // Bought nodes also make their visibility links fully visible, even when those are not
        // unlocked.
        foreach (var node in nodeDict.Values)
            if (node.isActive)
                foreach (var visNeighbour in node.visibilityConnectedNodes)
                    visNeighbour.isVisible = true;

        // Secondary nodes whose every source is visible and on screen become visible now; they are
        // remembered so their icons refresh directly below instead of waiting for a line reveal.
        HashSet<SkillNode> pendingRevealNodes = GetSecondaryNodesReadyToBecomeVisible();
        foreach (var node in pendingRevealNodes)
        {
            node.isVisible = true;
            node.isVisibleHidden = false;
        }

        // Nodes two steps from a bought node, through a primary or visibility link, are shown
        // hidden unless already visible.
        foreach (var node in nodeDict.Values)
        {
            if (!node.isActive) continue;
            foreach (var neighbor in node.connectedNodes)
                SetNeighboursVisibleHidden(neighbor);
            foreach (var neighbor in node.visibilityConnectedNodes)
                SetNeighboursVisibleHidden(neighbor);
        }

        // For each displayable node, the node it was reached from in a breadth-first walk that
        // starts at nodes already shown, bought, or the root.
        Dictionary<SkillNode, SkillNode> revealParents = GetRevealParents(wasDisplayed);
        HashSet<SkillNode> pendingBackgroundNodes = new HashSet<SkillNode>();

        foreach (var n in nodeDict.Values)
        {
            // Full visibility overrides the hidden flag.
            if (n.isVisible) n.isVisibleHidden = false;

            // True for a node that becomes displayable in this pass but was not on screen before.
            bool nowContainer = (n.isVisible || n.isVisibleHidden) && !wasDisplayed[n];
            bool hasRevealParent = revealParents.TryGetValue(n, out SkillNode revealParent) && revealParent != null;

            // Ready secondary nodes show at once; new nodes with a reveal parent stay hidden until
            // a line reaches them; other new nodes that are neither root nor bought stay hidden;
            // everything else refreshes normally.
            if (nowContainer && pendingRevealNodes.Contains(n))
            {
                n.RefreshVisual();
            }
            else if (nowContainer && hasRevealParent)
            {
                n.nodeObject?.gameObject.SetActive(false);
                pendingBackgroundNodes.Add(n);
            }
            else if (nowContainer && n != rootNode && !n.isActive)
            {
                n.nodeObject?.gameObject.SetActive(false);
            }
            else
            {
                n.RefreshVisual();
            }
        }

        // Runs after the icon pass so secondary nodes whose sources just came on screen appear
        // without waiting.
        RevealReadySecondaryNodesImmediately();

        HashSet<SkillTreeLine> pendingBackgroundLines = new HashSet<SkillTreeLine>();
        // Any line touching a node that was not shown before is deferred for an animated reveal.
        foreach (var (from, to, line) in edges)
        {
            bool unlocked = (from.isVisible || from.isVisibleHidden) && (to.isVisible || to.isVisibleHidden);
            if (line != null && unlocked &&
                (!wasDisplayed[from] || !wasDisplayed[to]))
            {
                pendingBackgroundLines.Add(line);
            }
        }

        var rootDistances = GetRootDistances();
        foreach (var (from, to, line) in edges)
        {
            if (line == null) continue;

            bool unlocked = (from.isVisible || from.isVisibleHidden) && (to.isVisible || to.isVisibleHidden);
            // Direction is set on every pass so the reveal animation runs from the unlocked side.
            OrientLineFromUnlockSource(from, to, line, rootDistances);
            bool endpointsDisplayed = from.nodeObject != null && from.nodeObject.gameObject.activeSelf &&
                                      to.nodeObject != null && to.nodeObject.gameObject.activeSelf;
            // The background shows only for lines whose two icons are active and which are not
            // waiting to animate.
            line.SetBackgroundVisible(unlocked && endpointsDisplayed &&
                                      !pendingBackgroundLines.Contains(line));

            // A line between two bought nodes is fully revealed; a line with exactly one bought
            // end is revealed as the unlocking edge, and the second argument tells the two apart.
            // debugShowAll treats every line as on the bought path.
            bool onActivePath = debugShowAll || (from.isActive && to.isActive);
            bool unlockingNeighbor = !onActivePath && (from.isActive != to.isActive);
            line.SetConnectionReveal(onActivePath || unlockingNeighbor, onActivePath);
            line.gameObject.SetActive(true);
        }

        // Each on-screen node starts animating its deferred lines outward; each completion
        // continues the chain from the node it reached.
        foreach (var node in nodeDict.Values)
        {
            if (node.nodeObject != null && node.nodeObject.gameObject.activeSelf)
                StartPendingBackgroundReveals(node, pendingBackgroundNodes, pendingBackgroundLines);
        }
    }

    /// <summary>
    /// Breadth-first search over primary links through displayable nodes only; seeds map to null
    /// and every other reached node maps to the node that first reached it.
    /// </summary>
    private Dictionary<SkillNode, SkillNode> GetRevealParents(Dictionary<SkillNode, bool> wasDisplayed)
    {
        var parents = new Dictionary<SkillNode, SkillNode>();
        var queue = new Queue<SkillNode>();

        void AddSeed(SkillNode node)
        {
            // Skips null, non-displayable and already seeded nodes, so each node is queued at most
            // once.
            if (node == null || ((!node.isVisible && !node.isVisibleHidden) || parents.ContainsKey(node))) return;
            parents[node] = null;
            queue.Enqueue(node);
        }

        foreach (var node in nodeDict.Values)
            if (wasDisplayed[node] || node.isActive || node == rootNode)
                AddSeed(node);

        while (queue.Count > 0)
        {
            var parent = queue.Dequeue();
            foreach (var child in parent.connectedNodes)
            {
                if (!(child.isVisible || child.isVisibleHidden) || parents.ContainsKey(child)) continue;
                parents[child] = parent;
                queue.Enqueue(child);
            }
        }

        return parents;
    }

    /// <summary>
    /// Starts a line animation from source to each displayable neighbour across a deferred line,
    /// removing the line from the pending set first so it is started only once.
    /// </summary>
    private void StartPendingBackgroundReveals(
        SkillNode source,
        HashSet<SkillNode> pendingRevealNodes,
        HashSet<SkillTreeLine> pendingBackgroundLines)
    {
        if (source.nodeObject == null || !source.nodeObject.gameObject.activeSelf)
            return;

        var revealsToStart = new List<(SkillNode target, SkillTreeLine line)>();
        foreach (var (from, to, line) in edges)
        {
            if (line == null || !pendingBackgroundLines.Contains(line))
                continue;

            SkillNode other = null;
            if (from == source)
                other = to;
            else if (to == source)
                other = from;
            else
                continue;

            if (other == null || (!other.isVisible && !other.isVisibleHidden)) continue;

            pendingBackgroundLines.Remove(line);
            revealsToStart.Add((other, line));
        }

        foreach (var (target, line) in revealsToStart)
        {
            // A neighbour with no icon has nothing to animate toward, so its reveal completes at
            // once.
            if (target.nodeObject == null)
            {
                CompleteNodeReveal(target, pendingRevealNodes, pendingBackgroundLines);
                continue;
            }

            Vector3 start = source.nodeObject.transform.position;
            Vector3 end = target.nodeObject.transform.position;
            // Duration scales with on-screen length: 5.34 units at the default 2.67 units per
            // second takes 2 seconds.
            float duration = Vector3.Distance(start, end) /
                             Mathf.Max(0.01f, backgroundRevealSpeed);

            // When the line finishes, the target is revealed and the chain continues from it.
            line.RevealBackground(start, end, 0f, duration, () =>
            {
                CompleteNodeReveal(target, pendingRevealNodes, pendingBackgroundLines);
            });
        }
    }

    /// <summary>
    /// If the node was waiting, its icon is refreshed and any secondary nodes it now satisfies
    /// appear; static lines are then rechecked and the node spreads reveals along its own deferred
    /// lines.
    /// </summary>
    private void CompleteNodeReveal(
        SkillNode node,
        HashSet<SkillNode> pendingRevealNodes,
        HashSet<SkillTreeLine> pendingBackgroundLines)
    {
        // Remove returns false when the node was not waiting, so its icon is not refreshed a
        // second time.
        if (pendingRevealNodes.Remove(node))
        {
            node.RefreshVisual();
            RevealReadySecondaryNodesImmediately();
        }

        RefreshStaticBackgroundVisibility(pendingBackgroundLines);

        if (node.nodeObject != null && node.nodeObject.gameObject.activeSelf)
            StartPendingBackgroundReveals(node, pendingRevealNodes, pendingBackgroundLines);
    }

    /// <summary>
    /// Rechecks background visibility only for lines that are neither animating nor waiting, so a
    /// reveal in progress is never cut short.
    /// </summary>
    private void RefreshStaticBackgroundVisibility(HashSet<SkillTreeLine> pendingBackgroundLines)
    {
        foreach (var (from, to, line) in edges)
        {
            if (line == null || line.IsBackgroundRevealing || pendingBackgroundLines.Contains(line))
                continue;

            bool unlocked = (from.isVisible || from.isVisibleHidden) && (to.isVisible || to.isVisibleHidden);
            bool endpointsDisplayed =
                from.nodeObject != null && from.nodeObject.gameObject.activeSelf &&
                to.nodeObject != null && to.nodeObject.gameObject.activeSelf;
            line.SetBackgroundVisible(unlocked && endpointsDisplayed);
        }
    }

    /// <summary>
    /// Collects nodes with secondary source ids whose every source resolves in nodeDict, is visible
    /// and has an active icon, while the node itself is not yet fully shown; one unknown id keeps
    /// the node out.
    /// </summary>
    private HashSet<SkillNode> GetSecondaryNodesReadyToBecomeVisible()
    {
        var result = new HashSet<SkillNode>();
        foreach (var node in nodeDict.Values)
        {
            if (node.secondaryConnectedNodeIds.Count == 0) continue;

            bool allSourcesDisplayed = true;
            foreach (var sourceId in node.secondaryConnectedNodeIds)
            {
                if (!nodeDict.TryGetValue(sourceId, out SkillNode source) ||
                    !source.isVisible ||
                    source.nodeObject == null ||
                    !source.nodeObject.gameObject.activeSelf)
                {
                    allSourcesDisplayed = false;
                    break;
                }
            }

            if (allSourcesDisplayed &&
                (!node.isVisible || node.nodeObject == null || !node.nodeObject.gameObject.activeSelf))
                result.Add(node);
        }
        return result;
    }

    /// <summary>
    /// Repeats the scan after each round, since nodes shown in one round can be sources for
    /// another; it stops when nothing is ready or none of the ready nodes has an icon.
    /// </summary>
    private void RevealReadySecondaryNodesImmediately()
    {
        HashSet<SkillNode> ready;
        bool revealed;
        do
        {
            ready = GetSecondaryNodesReadyToBecomeVisible();
            if (ready.Count == 0) return;

            revealed = false;
            foreach (var node in ready)
            {
                if (node.nodeObject == null) continue;
                node.isVisible = true;
                node.isVisibleHidden = false;
                node.RefreshVisual();
                revealed = true;
            }
        } while (revealed);
    }

    /// <summary>
    /// Marks each not-yet-visible neighbour of source as shown hidden; it never clears the flag.
    /// </summary>
    private static void SetNeighboursVisibleHidden(SkillNode source)
    {
        foreach (var neighbor in source.connectedNodes)
            if (!neighbor.isVisible)
                neighbor.isVisibleHidden = true;
    }

    /// <summary>
    /// Reveals from the bought end if exactly one end is bought, otherwise from the unlocked end if
    /// exactly one is unlocked. When both ends match, an existing direction is kept; otherwise the
    /// end nearer the root wins, with ordinal id breaking ties.
    /// </summary>
    private void OrientLineFromUnlockSource(
        SkillNode from,
        SkillNode to,
        SkillTreeLine line,
        Dictionary<SkillNode, int> rootDistances)
    {
        SkillNode revealSource;
        SkillNode revealTarget;

        if (from.isActive != to.isActive)
        {
            revealSource = from.isActive ? from : to;
            revealTarget = revealSource == from ? to : from;
        }
        else if (from.isUnlocked != to.isUnlocked)
        {
            revealSource = from.isUnlocked ? from : to;
            revealTarget = revealSource == from ? to : from;
        }
        else if (line.HasRevealDirection)
        {
            return;
        }
        else
        {
            // Nodes unreachable from the root count as int.MaxValue away: from at distance 2 and
            // to unreachable makes from the source.
            int fromDistance = rootDistances.TryGetValue(from, out int fd) ? fd : int.MaxValue;
            int toDistance = rootDistances.TryGetValue(to, out int td) ? td : int.MaxValue;
            bool fromIsCloser = fromDistance < toDistance ||
                                (fromDistance == toDistance && string.CompareOrdinal(from.id, to.id) <= 0);
            revealSource = fromIsCloser ? from : to;
            revealTarget = fromIsCloser ? to : from;
        }

        line.SetRevealDirection(new Vector3(revealSource.position.x, revealSource.position.y, 0f),
                                new Vector3(revealTarget.position.x, revealTarget.position.y, 0f));
    }

    /// <summary>
    /// Hop counts from the root over primary links, found breadth-first without regard to bought
    /// state; empty when there is no root.
    /// </summary>
    private Dictionary<SkillNode, int> GetRootDistances()
    {
        var distances = new Dictionary<SkillNode, int>();
        if (rootNode == null) return distances;

        var queue = new Queue<SkillNode>();
        distances[rootNode] = 0;
        queue.Enqueue(rootNode);

        while (queue.Count > 0)
        {
            var node = queue.Dequeue();
            int childDistance = distances[node] + 1;
            foreach (var child in node.connectedNodes)
            {
                if (distances.ContainsKey(child)) continue;
                distances[child] = childDistance;
                queue.Enqueue(child);
            }
        }

        return distances;
    }

    public bool CanRefund(SkillNode node)
    {
        // The root is never refundable, and only bought nodes are.
        return node != null && node != rootNode && node.isActive;
    }

    public bool CanAffordSkill(SkillNode node, ResearchData research)
    {
        // Nodes without purchasable currencies are never affordable, even in free mode; free mode
        // otherwise skips the cost check.
        if (node == null || research == null || !node.HasPurchasableCurrencies())
            return false;

        return debugFreeSkills || node.CanAfford(research);
    }

    public void SpendSkillCurrencies(SkillNode node, ResearchData research)
    {
        if (debugFreeSkills || node == null || research == null)
            return;

        node.SpendCurrencies(research);
    }

    /// <summary>
    /// Refunds the requested node, then keeps refunding bought nodes that became invalid until a
    /// pass removes nothing, and returns how many refunds succeeded. Tower reachability is
    /// recomputed each pass because the previous pass may have cut more nodes off.
    /// </summary>
    public int RefundSkillAndInvalidDependents(SkillNode requestedNode, ResearchData research)
    {
        if (!CanRefund(requestedNode) || research == null)
            return 0;

        int refundedCount = RefundNode(requestedNode, research) ? 1 : 0;

        bool madeProgress;
        do
        {
            madeProgress = false;
            var connectedToTower = GetActiveNodesLinkedToTower();
            var invalidNodes = new List<SkillNode>();

            foreach (var node in nodeDict.Values)
            {
                if (!node.isActive || node == rootNode) continue;

                // A node with primary links needs a bought path to the root, one with only
                // secondary links needs all of them bought, and one with neither is always
                // invalid. In the chain root-A-B, refunding A leaves B off the path, so B is
                // refunded in the first pass.
                bool hasConnectedNodes = node.connectedNodes.Count > 0;
                bool hasSecondaryNodes = !hasConnectedNodes && node.secondaryConnectedNodes.Count > 0;
                bool lostPathToTower = hasConnectedNodes && !connectedToTower.Contains(node);
                bool lostSecondarySource = hasSecondaryNodes &&
                    !node.secondaryConnectedNodes.TrueForAll(other => other.isActive);
                bool hasNoDependencies = !hasConnectedNodes && node.secondaryConnectedNodes.Count == 0;

                if (lostPathToTower || lostSecondarySource || hasNoDependencies)
                    invalidNodes.Add(node);
            }

            foreach (var node in invalidNodes)
            {
                // Failed refunds do not count as progress, so a node the research data refuses
                // does not keep the loop running.
                if (!RefundNode(node, research)) continue;
                refundedCount++;
                madeProgress = true;
            }
        } while (madeProgress);

        // Flags and visuals are rebuilt once, after the whole cascade.
        RefreshUnlockState();
        return refundedCount;
    }

    /// <summary>
    /// Bought nodes reachable from a bought root through bought primary links. If the root is not
    /// bought the set is empty, so every bought node with primary links fails the path test.
    /// </summary>
    private HashSet<SkillNode> GetActiveNodesLinkedToTower()
    {
        var visited = new HashSet<SkillNode>();
        if (rootNode == null || !rootNode.isActive) return visited;

        var queue = new Queue<SkillNode>();
        visited.Add(rootNode);
        queue.Enqueue(rootNode);

        while (queue.Count > 0)
        {
            var node = queue.Dequeue();
            foreach (var child in node.connectedNodes)
            {
                if (!child.isActive || !visited.Add(child)) continue;
                queue.Enqueue(child);
            }
        }

        return visited;
    }

    private bool RefundNode(SkillNode node, ResearchData research)
    {
        // The level is read before the refund because RefundCurrencies is given the level that was
        // paid for.
        int levelBeforeRefund = research.GetSkillNodeLevel(node.id);
        if (!research.Refund(node)) return false;

        // Re-read from the research data rather than set to false, so the flag follows whatever
        // state the refund left.
        node.isActive = research.IsSkillNodeActive(node.id);
        if (!debugFreeSkills)
            node.RefundCurrencies(research, levelBeforeRefund);

        return true;
    }

    /// <summary>
    /// Rebuilds nodeDict with the root first, then the root's direct children in link order, then
    /// every other node, skipping ids already present and zeroing each velocity.
    /// </summary>
    void InitializeNodes()
    {
        nodeDict.Clear();
        // Reseeding first makes every random draw in this method repeat for the same seed.
        UnityEngine.Random.InitState(seed);

        // The root is the node named "Tower", falling back to the first entry; with an empty list
        // there is no root and nothing is indexed.
        if (allNodes.Count > 0)
            rootNode = allNodes.Find(node => node.nodeName == "Tower") ?? allNodes[0];
        if (rootNode == null) return;

        List<SkillNode> firstLevelNodes = new List<SkillNode>();
        foreach (var childId in rootNode.connectedNodeIds)
        {
            foreach (var candidate in allNodes)
            {
                if (candidate.id != childId) continue;
                firstLevelNodes.Add(candidate);
                break;
            }
        }

        nodeDict[rootNode.id] = rootNode;
        rootNode.velocity = Vector2.zero;

        for (int i = 0; i < firstLevelNodes.Count; i++)
        {
            var node = firstLevelNodes[i];
            if (nodeDict.ContainsKey(node.id)) continue;

            node.velocity = Vector2.zero;
            nodeDict[node.id] = node;
        }

        foreach (var node in allNodes)
        {
            if (nodeDict.ContainsKey(node.id)) continue;

            nodeDict[node.id] = node;

            float angle = UnityEngine.Random.Range(0f, 360f);
            float radius = UnityEngine.Random.Range(initialSpreadRadius * 0.5f, initialSpreadRadius);
            node.velocity = Vector2.zero;
        }
    }

    /// <summary>
    /// Turns each node's connected ids into undirected edges; ids missing from nodeDict are
    /// skipped, and lines are attached later by CreateVisuals.
    /// </summary>
    void BuildEdgeList()
    {
        edges.Clear();
        HashSet<string> addedConnections = new HashSet<string>();

        foreach (var node in nodeDict.Values)
        {
            foreach (var connectedId in node.connectedNodeIds)
            {
                if (!nodeDict.TryGetValue(connectedId, out SkillNode other)) continue;

                // Keying by the ordinally smaller id first makes A-B and B-A produce the same key,
                // so each link yields one edge.
                string firstId = string.CompareOrdinal(node.id, other.id) < 0 ? node.id : other.id;
                string secondId = firstId == node.id ? other.id : node.id;
                if (!addedConnections.Add(firstId + "\n" + secondId)) continue;

                edges.Add((node, other, null));
            }
        }
    }

    /// <summary>
    /// Segment intersection by 2D cross products: t and u are positions along each segment, and
    /// requiring both strictly between 0.01 and 0.99 ignores touches near the endpoints, so links
    /// sharing a node do not count. For (0,0)-(2,2) against (0,2)-(2,0), cross is -8 and t and u
    /// are both 0.5, so it returns true.
    /// </summary>
    bool DoLinesIntersect(Vector2 p1, Vector2 p2, Vector2 p3, Vector2 p4)
    {
        float cross = (p2.x - p1.x) * (p4.y - p3.y) - (p2.y - p1.y) * (p4.x - p3.x);
        // Near-parallel segments have almost no cross product and are treated as not crossing,
        // which also avoids dividing by it.
        if (Mathf.Abs(cross) < 0.0001f) return false;

        float t = ((p3.x - p1.x) * (p4.y - p3.y) - (p3.y - p1.y) * (p4.x - p3.x)) / cross;
        float u = ((p3.x - p1.x) * (p2.y - p1.y) - (p3.y - p1.y) * (p2.x - p1.x)) / cross;
        return t > 0.01f && t < 0.99f && u > 0.01f && u < 0.99f;
    }

    /// <summary>
    /// Projects the node onto the segment, clamping t to 0..1 so the nearest point can be an
    /// endpoint, and pushes the node straight away with strength penalty over distance, the
    /// distance floored at 0.1.
    /// </summary>
    Vector2 GetLineCrossingForce(SkillNode node, Vector2 lineStart, Vector2 lineEnd)
    {
        Vector2 delta = lineEnd - lineStart;
        float lengthSquared = delta.sqrMagnitude;
        // A zero-length segment yields no force, which also avoids dividing by zero.
        if (lengthSquared < 0.0001f) return Vector2.zero;

        float t = Vector2.Dot(node.position - lineStart, delta) / lengthSquared;
        t = Mathf.Clamp01(t);

        Vector2 closestPoint = lineStart + t * delta;
        Vector2 fromLine = node.position - closestPoint;
        float distance = fromLine.magnitude;

        if (distance >= minDistance) return Vector2.zero;

        // A node lying on the line has no away direction, so a random one is used.
        Vector2 awayDirection = distance < 0.001f
            ? UnityEngine.Random.insideUnitCircle.normalized
            : fromLine.normalized;

        float strength = lineCrossingPenalty / Mathf.Max(0.1f, distance);

        return awayDirection * strength;
    }

    /// <summary>
    /// Destroys the previous lines and icons, spawns an icon per node at its stored position, then
    /// a line per edge, writing each line back into its edge.
    /// </summary>
    void CreateVisuals()
    {
        void DestroyVisual(UnityEngine.Object obj)
        {
            // Unity's null check also catches objects that were already destroyed.
            if (obj == null) return;
            Destroy(obj);
        }

        foreach (var conn in connections) DestroyVisual(conn != null ? conn.gameObject : null);
        connections.Clear();
        foreach (var node in nodeDict.Values) DestroyVisual(node.nodeObject != null ? node.nodeObject.gameObject : null);

        foreach (var node in nodeDict.Values)
        {
            if (nodeIconPrefab == null) continue;
            node.nodeObject = Instantiate(nodeIconPrefab, transform) as SkillNodeIcon;
            node.nodeObject.transform.position = new Vector3(node.position.x, node.position.y, 0f);
            // Icons start active only if their node is displayable; RefreshUnlockState settles the
            // rest.
            node.nodeObject.gameObject.SetActive(node.isVisible || node.isVisibleHidden);
            node.nodeObject.name = "Node_" + node.id;
            node.nodeObject.GetComponent<SkillNodeIcon>()?.InitWithSkillNode(node);
        }

        for (int edgeIndex = 0; edgeIndex < edges.Count; edgeIndex++)
        {
            var edge = edges[edgeIndex];
            SkillTreeLine line = CreateConnection(edge.from, edge.to);
            // Tuples are values, so the edge has to be reassigned by index to keep the line.
            edges[edgeIndex] = (edge.from, edge.to, line);
        }
    }

    SkillTreeLine CreateConnection(SkillNode from, SkillNode to)
    {
        GameObject lineObj = Instantiate(linePrefab.gameObject, transform);
        SkillTreeLine line = lineObj.GetComponent<SkillTreeLine>();
        line.SetConnectionPoints(new Vector3(from.position.x, from.position.y, 0f),
                                 new Vector3(to.position.x, to.position.y, 0f));
        // Both nodes register the same line, each under its neighbour.
        from.RegisterLine(to, line);
        to.RegisterLine(from, line);
        lineObj.SetActive(true);
        connections.Add(line);
        return line;
    }

    public Dictionary<string, SkillNode> GetNodeDict()
    {
        // Returns the live dictionary rather than a copy, so changes made through it affect the
        // tree.
        return nodeDict;
    }

    /// <summary>
    /// Rebuilds edges and visuals without rerunning relationships or unlock state, so icons start
    /// from the flags already set.
    /// </summary>
    public void RegenerateTree()
    {
        BuildEdgeList();
        CreateVisuals();
    }
}
