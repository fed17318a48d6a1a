/*
 * Builds the compendium grid from the serialized enemy list and keeps the unread-discovery alerts
 * in sync. Build clears the old cells, reads progress from GameManager.Instance, caches it, and
 * spawns cells in two passes: enemies with at least one elimination first, then the rest. Each
 * cell's Selected and AlertViewed events lead to AcknowledgeCellAlert, which writes to the cached
 * progress and clears the cell's marker. AlertsChanged fires after every Build and after each
 * acknowledgement, so listeners can re-read HasAlerts and HasEliminations. Debug mode treats every
 * enemy as having 10 eliminations, but existing cells only change on the next Build.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Строит UI-компендиум из списка EnemyDescription.
/// Убитые враги показываются выше неубитых.
/// </summary>
public sealed class CompendiumGrid : MonoBehaviour
{
    /// <summary>
    /// Within each of the two groups, cells keep the order of this list.
    /// </summary>
    [SerializeField] private List<EnemyDescription> enemyDescriptions = new List<EnemyDescription>();
    [SerializeField] private Transform content;
    [SerializeField] private CompendiumCell cellPrefab;
    [SerializeField] private CompendiumDescription compendiumDescription;

    private readonly List<CompendiumCell> cells = new List<CompendiumCell>();
    /// <summary>
    /// Set by Build; stays null if there was no GameManager at that moment. In that case
    /// acknowledgements only clear the cell's marker and store nothing.
    /// </summary>
    private EnemyProgressData enemyProgress;
    /// <summary>
    /// The properties read this at once, but cells and the description panel only pick it up in the
    /// next Build.
    /// </summary>
    private bool debugMode;

    public event Action AlertsChanged;

    /// <summary>Есть ли хотя бы одно убийство врага из списка.</summary>
    public bool HasEliminations
    {
        get
        {
            if (debugMode)
            {
                // In debug mode any non-null description counts as eliminated, whatever the stored
                // progress says.
                return enemyDescriptions != null && enemyDescriptions.Exists(description => description != null);
            }

            // Prefers the live GameManager progress and falls back to the copy cached by the last
            // Build.
            EnemyProgressData progress =
                GameManager.Instance != null ? GameManager.Instance.enemyProgress : enemyProgress;
            if (progress == null || enemyDescriptions == null)
            {
                return false;
            }

            foreach (EnemyDescription description in enemyDescriptions)
            {
                if (description != null && progress.GetEliminations(description.enemyId) > 0)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>Есть ли хотя бы одно неподтвержденное открытие.</summary>
    public bool HasAlerts
    {
        get
        {
            if (debugMode)
            {
                // Debug mode shows everything as discovered but never raises alerts.
                return false;
            }

            EnemyProgressData progress =
                GameManager.Instance != null ? GameManager.Instance.enemyProgress : enemyProgress;
            if (progress == null)
            {
                return false;
            }

            if (enemyDescriptions == null)
            {
                return false;
            }

            foreach (EnemyDescription description in enemyDescriptions)
            {
                // An alert needs both a kill and an unacknowledged flag, so an enemy that was
                // never eliminated never alerts.
                if (description != null
                    && progress.GetEliminations(description.enemyId) > 0
                    && !progress.IsCompendiumAlertAcknowledged(description.enemyId))
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>Включает debug-режим, в котором все враги отображаются открытыми.</summary>
    public void SetDebugMode(bool enabled)
    {
        debugMode = enabled;
    }

    /// <summary>Пересобирает ячейки с текущим прогрессом врагов.</summary>
    public void Build()
    {
        // Unsubscribes and destroys the previous cells first, so calling Build again neither
        // duplicates cells nor leaves handlers on old ones.
        Clear();

        if (cellPrefab == null)
        {
            // Listeners are still notified, because the cells were just cleared even though none
            // were spawned.
            AlertsChanged?.Invoke();
            return;
        }

        Transform parent = content != null ? content : transform;
        enemyProgress = GameManager.Instance != null ? GameManager.Instance.enemyProgress : null;

        // With the list [A: 0 kills, B: 3, C: 1], the first pass spawns B then C, and the second
        // spawns A.
        SpawnCells(parent, enemyProgress, true);
        SpawnCells(parent, enemyProgress, false);

        RefreshDescription(enemyProgress);
        AlertsChanged?.Invoke();
    }

    private void RefreshDescription(EnemyProgressData progress)
    {
        EnemyDescription description = compendiumDescription?.EnemyDescription;
        if (description == null)
        {
            return;
        }

        // Debug mode shows 10; with no progress the count falls back to 0.
        long eliminationCount = debugMode ? 10 : (progress?.GetEliminations(description.enemyId) ?? 0);
        compendiumDescription.Bind(description, eliminationCount);
    }

    private void SpawnCells(Transform parent, EnemyProgressData enemyProgress, bool eliminated)
    {
        if (enemyDescriptions == null)
        {
            return;
        }

        foreach (EnemyDescription description in enemyDescriptions)
        {
            if (description == null)
            {
                continue;
            }

            long eliminations = debugMode ? 10 : (enemyProgress?.GetEliminations(description.enemyId) ?? 0);
            // Skips enemies whose eliminated state differs from this pass, so each enemy is
            // spawned exactly once across the two calls.
            if ((eliminations > 0) != eliminated)
            {
                continue;
            }

            // With no progress data no cell gets an alert, even if it shows kills.
            bool hasAlert = eliminations > 0
                && enemyProgress != null
                && !enemyProgress.IsCompendiumAlertAcknowledged(description.enemyId);
            CompendiumCell cell = Instantiate(cellPrefab, parent);
            cell.Initialize(description, eliminations, hasAlert);
            // Clear removes these handlers before the cell is destroyed.
            cell.Selected += SelectCell;
            cell.AlertViewed += AcknowledgeCellAlert;
            cells.Add(cell);
        }
    }

    private void SelectCell(CompendiumCell cell)
    {
        if (cell == null || cell.EnemyDescription == null)
        {
            return;
        }

        compendiumDescription?.Bind(cell.EnemyDescription, cell.EliminationCount);
        // Opening an enemy's entry also counts as viewing its alert.
        AcknowledgeCellAlert(cell);
    }

    private void AcknowledgeCellAlert(CompendiumCell cell)
    {
        if (cell == null || cell.EnemyDescription == null)
        {
            return;
        }

        bool hadAlert = cell.HasAlert;
        // Cells with no alert return early, so no store write happens and AlertsChanged is not
        // raised.
        if (!hadAlert)
        {
            return;
        }

        enemyProgress?.AcknowledgeCompendiumAlert(cell.EnemyDescription.enemyId);
        cell.SetAlert(false);
        AlertsChanged?.Invoke();
    }

    private void Clear()
    {
        foreach (CompendiumCell cell in cells)
        {
            // Cells already destroyed elsewhere fail Unity's null check and are skipped, but
            // cells.Clear still drops them.
            if (cell != null)
            {
                cell.Selected -= SelectCell;
                cell.AlertViewed -= AcknowledgeCellAlert;
                Destroy(cell.gameObject);
            }
        }

        cells.Clear();
    }
}
