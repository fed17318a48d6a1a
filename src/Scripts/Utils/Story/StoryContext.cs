/*
 * Story identifiers and the states a story can be in. StoryId values are implicit, so inserting a
 * member shifts every later value. None is 0, so it is the default, and the grouping comments only
 * label regions.
 */
using UnityEngine;

    public enum StoryId {
        None,
        
        Bridge,
        Journal,
        
        //Forest
        Ogre,
        
        //Swamp
        Swamp,
        
        //Gnome
        Bugs,
        FrogQueen,
        
        //Cyclope
        Cyclops,
        
        //Mushroom
        Mushroom,
        
        //Magical
        Life,
        Conquest,
        
        //Cursed
        Witch,
        Darker,
        Beast,
        
        //Scorched
        ScorchedLand,
        
        // Farms
        FarmEntry,
        Scarecrows,
        Tinman,
        
        // Cursed
        CursedFaces,
        CursedQueen,
        
        //Cyclops
        Boulder
    }
    /// <summary>
    /// Hidden is 0, so a default StoryState reads as Hidden.
    /// </summary>
    public enum StoryState {
        Hidden,
        AvailableUnread,
        AvailableRead,
        Resolved,
    }
