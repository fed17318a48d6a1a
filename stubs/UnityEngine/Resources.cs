// Stand-in for UnityEngine.Resources: Load returns what the player registered under a path (StandIn.Runtime.RegisterResource);
// FindObjectsOfTypeAll lists every live object of a type, prefabs and assets included; EntityIdToObject finds a live object by id.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => Runtime.LoadResource(path) as T;

        public static Object Load(string path) => Runtime.LoadResource(path);

        public static Object Load(string path, Type systemTypeInstance)
        {
            Object asset = Runtime.LoadResource(path);
            return asset != null && systemTypeInstance.IsInstanceOfType(asset) ? asset : null;
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Runtime.FindAllObjects<T>().ToArray();

        public static Object EntityIdToObject(EntityId entityId) => Runtime.FindAllObjects<Object>().Find(o => o.GetEntityId() == entityId);
    }
}
