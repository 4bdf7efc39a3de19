/*
 * A new enemy made from a copy of one of the game's own enemies. The copy is built once the game
 * has loaded the stock enemy, kept as an inactive template for the rest of the session, and
 * registered with Photon under its resource path so that every client can spawn it by name.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

namespace YeahOkay
{
    internal class EnemyClone
    {
        private readonly string _resourcePath;
        private readonly string _name;
        private readonly Type _vanillaType;
        private readonly Action<GameObject> _customise;
        private bool _failed;

        /// <summary>
        /// Only keeps its arguments: it runs in a static initialiser, before any engine object
        /// exists.
        /// </summary>
        internal EnemyClone(string resourcePath, string name, Type vanillaType, Action<GameObject> customise)
        {
            _resourcePath = resourcePath;
            _name = name;
            _vanillaType = vanillaType;
            _customise = customise;
        }

        internal bool Ready { get; private set; }
        internal EnemySetup Setup { get; private set; }

        /// <summary>
        /// Called every frame, so it stays quiet until the stock enemy is loaded. A customise that
        /// throws is logged once and never tried again.
        /// </summary>
        internal bool EnsureBuilt()
        {
            if (Ready)
                return true;
            if (_failed || EnemyDirector.instance == null)
                return false;
            GameObject vanilla = FindVanilla(EnemyDirector.instance);
            if (vanilla == null)
                return false;

            // The inactive holder keeps the template from ever waking or updating, while copies
            // of it are active.
            GameObject holder = new GameObject(_name + " template");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
            GameObject template = Object.Instantiate(vanilla, holder.transform);
            template.name = _resourcePath.Substring(_resourcePath.LastIndexOf('/') + 1);
            try
            {
                _customise(template);
            }
            catch (Exception e)
            {
                YeahOkayPlugin.Log.LogError("Could not build " + _name + " from " + vanilla.name + ": " + e.Message);
                Object.Destroy(holder);
                _failed = true;
                return false;
            }

            Setup = ScriptableObject.CreateInstance<EnemySetup>();
            Setup.name = _name;
            Setup.spawnObjects = new List<GameObject> { template };
            if (PhotonNetwork.PrefabPool is DefaultPool pool)
                pool.ResourceCache[_resourcePath] = template;
            Ready = true;
            YeahOkayPlugin.Log.LogInfo("Built " + _name + " from " + vanilla.name + ".");
            return true;
        }

        private GameObject FindVanilla(EnemyDirector director)
        {
            foreach (List<EnemySetup> setups in new[] { director.enemiesDifficulty1, director.enemiesDifficulty2, director.enemiesDifficulty3 })
                foreach (EnemySetup setup in setups)
                    foreach (GameObject spawn in setup.spawnObjects)
                        if (spawn != null && spawn.GetComponentInChildren(_vanillaType, true) != null)
                            return spawn;
            return null;
        }

        internal static void HideVanillaVisuals(GameObject root, Type animType)
        {
            foreach (Component anim in root.GetComponentsInChildren(animType, true))
                ((Behaviour)anim).enabled = false;
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
                r.enabled = false;
        }

        /// <summary>
        /// Swaps every collider under the body for one box whose base sits where the base of the
        /// old colliders' combined bounds was, and returns the body-local centre of that base.
        /// </summary>
        internal static Vector3 ReplaceBodyCollider(EnemyRigidbody body, Vector3 size, out BoxCollider collider)
        {
            Vector3 min = Vector3.zero, max = Vector3.zero;
            bool any = false;
            foreach (Collider old in body.GetComponentsInChildren<Collider>(true))
            {
                // The bounds come from the box's own corners, since an inactive template has no
                // world bounds.
                if (old is BoxCollider box)
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 corner = box.center + Vector3.Scale(box.size * 0.5f, new Vector3(i & 1, (i >> 1) & 1, (i >> 2) & 1) * 2f - Vector3.one);
                        Vector3 p = body.transform.InverseTransformPoint(box.transform.TransformPoint(corner));
                        min = any ? Vector3.Min(min, p) : p;
                        max = any ? Vector3.Max(max, p) : p;
                        any = true;
                    }
                Object.DestroyImmediate(old);
            }

            Vector3 baseCenter = new Vector3((min.x + max.x) * 0.5f, min.y, (min.z + max.z) * 0.5f);
            collider = body.gameObject.AddComponent<BoxCollider>();
            collider.size = size;
            collider.center = baseCenter + new Vector3(0f, size.y * 0.5f, 0f);
            return baseCenter;
        }
    }
}
