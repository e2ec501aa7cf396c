/*
 * Dresses a ragdoll player in a hero costume made of primitive shapes, line strokes and a mesh,
 * all parented to body bones so they follow the ragdoll. Build sizes shell pieces from each part's
 * colliders, then adds a mask, a chest emblem and accessories chosen by the hero's Name and
 * Symbol. When enough shells exist, the game's own mesh renderers are switched off. Every created
 * object, material and mesh is tracked, so Dispose can destroy them and restore the hidden
 * renderers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HeroWobbly
{
    internal sealed class Costume : IDisposable
    {
        private readonly PlayerCharacter character;
        private readonly Hero hero;
        private readonly List<GameObject> pieces = new List<GameObject>();
        /// <summary>
        /// Maps each hidden game renderer to the enabled state it had before hiding, so Dispose can
        /// put back exactly that state.
        /// </summary>
        private readonly Dictionary<Renderer, bool> hidden = new Dictionary<Renderer, bool>();
        /// <summary>
        /// Renderers created here, which RefreshHiddenRenderers must skip so the costume is not
        /// hidden along with the body.
        /// </summary>
        private readonly HashSet<Renderer> ours = new HashSet<Renderer>();
        private readonly List<Material> materials = new List<Material>();
        private readonly List<Mesh> meshes = new List<Mesh>();
        private Material main, second, black, white, gold;
        private bool replaceBody;

        /// <summary>
        /// If Build throws partway, Dispose removes whatever was already made before the exception
        /// continues, so no half-built costume is left in the scene.
        /// </summary>
        public Costume(PlayerCharacter player, Hero selectedHero) { character = player; hero = selectedHero; try { Build(); } catch { Dispose(); throw; } }
        /// <summary>
        /// Falls back to Unlit/Color when Standard is missing and throws when neither exists;
        /// glossiness is set only if the shader has that property. Every material goes into the
        /// list that Dispose destroys.
        /// </summary>
        private Material MakeMaterial(Color color) { var shader = Shader.Find("Standard") ?? Shader.Find("Unlit/Color"); if (shader == null) throw new InvalidOperationException("Costume shader missing."); var m = new Material(shader); m.color = color; if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", .18f); materials.Add(m); return m; }
        /// <summary>
        /// Layer 2 is Unity's built-in Ignore Raycast layer. The collider is disabled before
        /// Destroy because Destroy only runs at frame end, and the piece must not push the ragdoll
        /// in the meantime.
        /// </summary>
        private GameObject Shape(PrimitiveType primitive, Transform parent, Vector3 position, Quaternion rotation, Vector3 scale, Material material)
        { var o = GameObject.CreatePrimitive(primitive); pieces.Add(o); o.name = "SpiderWobbly Costume"; o.layer = 2; var collider = o.GetComponent<Collider>(); if (collider) { collider.enabled = false; UnityEngine.Object.Destroy(collider); } o.transform.SetParent(parent, false); o.transform.localPosition = position; o.transform.localRotation = rotation; o.transform.localScale = scale; var r = o.GetComponent<Renderer>(); r.sharedMaterial = material; ours.Add(r); return o; }
        /// <summary>
        /// Points are in the parent's local space, so the stroke moves and bends with its bone.
        /// </summary>
        private void Line(Transform parent, Vector3[] points, float width, Material material) { var o = new GameObject("SpiderWobbly Suit Detail"); pieces.Add(o); o.layer = 2; o.transform.SetParent(parent, false); var r = o.AddComponent<LineRenderer>(); ours.Add(r); r.useWorldSpace = false; r.sharedMaterial = material; r.positionCount = points.Length; r.startWidth = r.endWidth = width; r.numCapVertices = 2; r.SetPositions(points); }

        private void Build()
        {
            // These five shared materials are built before any shape, since every later step draws
            // with them.
            main = MakeMaterial(HeroSession.ColorOf(hero.MainColor)); second = MakeMaterial(HeroSession.ColorOf(hero.SecondColor)); black = MakeMaterial(new Color(.012f, .015f, .025f)); white = MakeMaterial(new Color(.96f, .98f, 1)); gold = MakeMaterial(new Color(1, .73f, .12f));
            var body = character.GetPlayerBody(); var head = body.GetHead(); int count = 0;
            foreach (var part in body.GetRagdollParts())
            {
                if (!part) continue; var rigidbody = part.GetRigidbody(); if (!rigidbody) continue;
                // Parts whose lowercased names contain these words get the second colour; all
                // others, and the head, use the main colour.
                string name = part.name.ToLowerInvariant(); bool lower = name.Contains("leg") || name.Contains("hip") || name.Contains("upperarm") || name.Contains("thigh");
                Material material = part == head ? main : (lower ? second : main);
                foreach (var collider in rigidbody.GetComponents<Collider>()) if (collider && !collider.isTrigger)
                {
                    var sphere = collider as SphereCollider; var capsule = collider as CapsuleCollider; var box = collider as BoxCollider;
                    // The Unity sphere primitive has diameter 1, so radius times 2.08 gives a
                    // shell about 4% larger than the collider. For a radius of 0.1 the scale is
                    // 0.208.
                    if (sphere) { Shape(PrimitiveType.Sphere, collider.transform, sphere.center, Quaternion.identity, Vector3.one * sphere.radius * 2.08f, material); count++; }
                    else if (capsule) { var rotation = capsule.direction == 0 ? Quaternion.Euler(0, 0, 90) : capsule.direction == 2 ? Quaternion.Euler(90, 0, 0) : Quaternion.identity; Shape(PrimitiveType.Capsule, collider.transform, capsule.center, rotation, new Vector3(capsule.radius * 2.06f, capsule.height * .515f, capsule.radius * 2.06f), material); count++; }
                    else if (box) { Shape(PrimitiveType.Sphere, collider.transform, box.center, Quaternion.identity, box.size * 1.15f, material); count++; }
                }
            }
            // The body is replaced only when at least seven shells were built; with fewer, the
            // game's meshes stay visible under the costume.
            replaceBody = count >= 7; if (head) Mask(head);
            // Emblems and capes hang from the body's own rigidbody when it has one, and otherwise
            // from the hip rigidbody.
            var hip = body.GetRigidbody() ? body.GetRigidbody().transform : character.GetHipRigidbody().transform;
            if (hero.Symbol == "spider") Emblem(hip); else HeroEmblem(hip);
            Accessories(body, hip); RefreshHiddenRenderers();
        }

        private void Mask(RagdollPart head)
        {
            // The mask is centred on the collider's world bounds converted into head space, or on
            // the head origin when there is no collider.
            var t = head.transform; var collider = head.GetComponent<Collider>(); Vector3 local = collider ? t.InverseTransformPoint(collider.bounds.center) : Vector3.zero;
            float radius = collider is SphereCollider sphere ? sphere.radius * 1.06f : 0.29f;
            // Non-sphere colliders use their wider horizontal world extent divided by the head's X
            // scale to get a local radius. For example, an extent of 0.3 at scale 1.5 gives 0.2,
            // then 0.21 after the 1.05 margin.
            if (collider && !(collider is SphereCollider)) { var b = collider.bounds; radius = Mathf.Max(b.extents.x, b.extents.z) / Mathf.Max(.01f, Mathf.Abs(t.lossyScale.x)) * 1.05f; }
            radius = Mathf.Clamp(radius, .12f, .8f);
            // This local rotation makes the mask face the player's forward direction at build
            // time, whatever the head bone's own orientation.
            Quaternion rotation = Quaternion.Inverse(t.rotation) * Quaternion.LookRotation(character.GetPlayerForward(), Vector3.up);
            bool showsFace = hero.Name == "Superman" || hero.Name == "Thor" || hero.Name == "Aquaman" || hero.Name == "Wonder Woman" || hero.Name == "Doctor Strange" || hero.Name == "Scarlet Witch";
            // Heroes in this list get a skin-coloured head with a hair cap, and their eyes are
            // drawn flatter.
            Material headMaterial = showsFace ? MakeMaterial(new Color(.9f, .66f, .46f)) : main;
            Transform headShape = Shape(PrimitiveType.Sphere, t, local, rotation, Vector3.one * radius * 2, headMaterial).transform;
            // Child offsets are in the head sphere's unit space, where the surface lies at radius
            // 0.5.
            if (showsFace) Shape(PrimitiveType.Sphere, headShape, new Vector3(0, .29f, -.05f), Quaternion.identity, new Vector3(.95f, .45f, .87f), hero.Name == "Thor" ? gold : black);
            if (hero.Name == "Iron Man") Shape(PrimitiveType.Sphere, headShape, new Vector3(0, 0, .25f), Quaternion.identity, new Vector3(.8f, .86f, .56f), gold);
            for (int side = -1; side <= 1; side += 2)
            {
                var q = Quaternion.Euler(0, side * 20, side * -18);
                // The eyes of masked heroes are taller; each white lens sits slightly in front
                // of its black rim so it stays visible.
                Shape(PrimitiveType.Sphere, headShape, new Vector3(side * .19f, .07f, .423f), q, new Vector3(.29f, showsFace ? .16f : .29f, .055f), black);
                Shape(PrimitiveType.Sphere, headShape, new Vector3(side * .19f, .077f, .448f), q, new Vector3(.225f, showsFace ? .1f : .21f, .028f), white);
                // Bat and claw symbols add a small capsule ear on each side of the head top.
                if (hero.Symbol == "bat" || hero.Symbol == "claw") Shape(PrimitiveType.Capsule, headShape, new Vector3(side * .29f, .51f, -.04f), Quaternion.Euler(0, 0, side * -12), new Vector3(.15f, .21f, .16f), main);
                if (hero.Symbol == "bolt") Line(headShape, new[] { new Vector3(side * .44f, .1f, .1f), new Vector3(side * .66f, .21f, .1f), new Vector3(side * .55f, -.04f, .1f) }, .06f, gold);
            }
            // For the W symbol the headband is gold; the crown symbol uses the main colour.
            if (hero.Symbol == "crown" || hero.Symbol == "W") Line(headShape, new[] { new Vector3(-.4f, .3f, .32f), new Vector3(-.23f, .5f, .32f), new Vector3(0, .23f, .47f), new Vector3(.23f, .5f, .32f), new Vector3(.4f, .3f, .32f) }, .07f, hero.Symbol == "W" ? gold : main);
            if (hero.Symbol != "spider") return;
            for (int line = 0; line < 8; line++)
            {
                float longitude = line * Mathf.PI / 4; var points = new Vector3[25];
                // Eight meridians, each 25 points between latitudes just short of the poles.
                // Radius 0.505 keeps the web slightly outside the sphere's 0.5 surface so it is
                // not hidden.
                for (int i = 0; i < points.Length; i++) { float latitude = -1.4765486f + 2.953097f * i / (points.Length - 1); points[i] = new Vector3(Mathf.Cos(latitude) * Mathf.Sin(longitude), Mathf.Sin(latitude), Mathf.Cos(latitude) * Mathf.Cos(longitude)) * .505f; }
                Line(headShape, points, .008f, black);
            }
            for (int ring = -2; ring <= 2; ring++)
            {
                float latitude = ring * .38f; var points = new Vector3[33];
                // Five latitude rings of 33 points; the last point equals the first, which closes
                // each loop.
                for (int i = 0; i < points.Length; i++) { float longitude = i * Mathf.PI * 2 / (points.Length - 1); points[i] = new Vector3(Mathf.Cos(latitude) * Mathf.Sin(longitude), Mathf.Sin(latitude), Mathf.Cos(latitude) * Mathf.Cos(longitude)) * .506f; }
                Line(headShape, points, .008f, black);
            }
        }
        private void Emblem(Transform hip)
        {
            // This marker is oriented like the mask, so the emblem faces the player's forward
            // direction on the hip bone.
            var marker = new GameObject("SpiderWobbly Chest Emblem"); pieces.Add(marker); marker.transform.SetParent(hip, false); marker.transform.localRotation = Quaternion.Inverse(hip.rotation) * Quaternion.LookRotation(character.GetPlayerForward(), Vector3.up); marker.transform.localPosition = Vector3.zero;
            var t = marker.transform; Vector3 center = new Vector3(0, .22f, .25f); Shape(PrimitiveType.Sphere, t, center, Quaternion.identity, new Vector3(.09f, .13f, .024f), black); Shape(PrimitiveType.Sphere, t, center + Vector3.up * .08f, Quaternion.identity, new Vector3(.06f, .06f, .025f), black);
            // Four legs per side: the first two bend upward and the last two bend downward from
            // the body.
            for (int side = -1; side <= 1; side += 2) for (int i = 0; i < 4; i++) { float y = .07f - i * .045f; Line(t, new[] { center + new Vector3(side * .02f, y, 0), center + new Vector3(side * .13f, y + (i < 2 ? .07f : -.04f), .01f), center + new Vector3(side * .16f, y + (i < 2 ? .15f : -.12f), 0) }, .017f, black); }
        }
        /// <summary>
        /// Only the first call stores each renderer's original enabled state, so repeated calls
        /// cannot record the hidden state as the original. Calling again picks up renderers added
        /// to the character since the last call.
        /// </summary>
        public void RefreshHiddenRenderers() { if (!character || !replaceBody) return; foreach (var renderer in character.GetComponentsInChildren<Renderer>(true)) if (renderer && !ours.Contains(renderer) && (renderer is SkinnedMeshRenderer || renderer is MeshRenderer)) { if (!hidden.ContainsKey(renderer)) hidden.Add(renderer, renderer.enabled); renderer.enabled = false; } }
        public void Dispose()
        {
            // Hidden renderers are restored before the costume pieces are destroyed.
            foreach (var pair in hidden) if (pair.Key) pair.Key.enabled = pair.Value;
            // SetActive(false) hides each piece at once, because Destroy takes effect only at the
            // end of the frame.
            hidden.Clear(); foreach (var piece in pieces) if (piece) { piece.SetActive(false); UnityEngine.Object.Destroy(piece); } pieces.Clear();
            foreach (var material in materials) if (material) UnityEngine.Object.Destroy(material); materials.Clear(); ours.Clear();
            foreach (var mesh in meshes) if (mesh) UnityEngine.Object.Destroy(mesh); meshes.Clear();
        }

        private Transform DetailRoot(Transform parent, string name)
        {
            var marker = new GameObject(name); pieces.Add(marker); marker.layer = 2; marker.transform.SetParent(parent, false);
            // Shared by the hero emblem and the cape so both face the player's forward direction.
            marker.transform.localRotation = Quaternion.Inverse(parent.rotation) * Quaternion.LookRotation(character.GetPlayerForward(), Vector3.up); return marker.transform;
        }
        private void HeroEmblem(Transform hip)
        {
            var root = DetailRoot(hip, "HeroWobbly Emblem"); Vector3 c = new Vector3(0, .24f, .265f); var energy = MakeMaterial(HeroSession.ColorOf(hero.EnergyColor));
            if (hero.Symbol == "reactor" || hero.Symbol == "ring" || hero.Symbol == "lantern")
            {
                // 25 points at steps of pi/12 cover a full turn, and the last point equals the
                // first, which closes the ring.
                var ring = new Vector3[25]; for (int i = 0; i < ring.Length; i++) { float angle = i * Mathf.PI / 12; ring[i] = c + new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0) * .105f; }
                Line(root, ring, .026f, energy); Shape(PrimitiveType.Sphere, root, c, Quaternion.identity, new Vector3(.08f, .08f, .025f), white);
            }
            else if (hero.Symbol == "bolt") Line(root, new[] { c + new Vector3(.08f, .16f, 0), c + new Vector3(-.06f, .01f, 0), c + new Vector3(.05f, .01f, 0), c + new Vector3(-.07f, -.16f, 0) }, .045f, gold);
            else if (hero.Symbol == "star")
            {
                // Points alternate between outer radius 0.14 and inner radius 0.06, starting at
                // the top. Ten steps of pi/5 make the eleventh point repeat the first, which
                // closes the star outline.
                var star = new Vector3[11]; for (int i = 0; i < 11; i++) { float angle = i * Mathf.PI / 5 + Mathf.PI / 2; star[i] = c + new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0) * (i % 2 == 0 ? .14f : .06f); }
                Line(root, star, .035f, white);
            }
            else if (hero.Symbol == "bat") Line(root, new[] { c + new Vector3(-.2f, .09f, 0), c + new Vector3(-.11f, -.07f, 0), c + new Vector3(-.06f, .03f, 0), c + new Vector3(0, -.11f, 0), c + new Vector3(.06f, .03f, 0), c + new Vector3(.11f, -.07f, 0), c + new Vector3(.2f, .09f, 0) }, .055f, gold);
            else if (hero.Symbol == "S") Line(root, new[] { c + new Vector3(.1f, .13f, 0), c + new Vector3(-.1f, .13f, 0), c + new Vector3(-.1f, 0, 0), c + new Vector3(.1f, 0, 0), c + new Vector3(.1f, -.13f, 0), c + new Vector3(-.1f, -.13f, 0) }, .04f, gold);
            else if (hero.Symbol == "W") Line(root, new[] { c + new Vector3(-.17f, .1f, 0), c + new Vector3(-.09f, -.12f, 0), c + new Vector3(0, .05f, 0), c + new Vector3(.09f, -.12f, 0), c + new Vector3(.17f, .1f, 0) }, .04f, gold);
            else for (int i = -1; i <= 1; i++) Line(root, new[] { c + new Vector3(i * .09f, .11f, 0), c + new Vector3(i * .09f - .035f, -.1f, 0) }, .025f, energy);
        }
        private void Accessories(PlayerBody body, Transform hip)
        {
            if (hero.Name == "Batman" || hero.Name == "Superman" || hero.Name == "Thor" || hero.Name == "Doctor Strange")
            {
                var root = DetailRoot(hip, "HeroWobbly Cape"); var mesh = new Mesh(); meshes.Add(mesh);
                mesh.vertices = new[] { new Vector3(-.25f, .55f, -.2f), new Vector3(.25f, .55f, -.2f), new Vector3(-.58f, -.65f, -.43f), new Vector3(.58f, -.65f, -.43f) };
                // The second pair of triangles repeats the first with reversed winding, so the
                // cape shows from both sides even with back-face culling.
                mesh.triangles = new[] { 0, 1, 2, 2, 1, 3, 2, 1, 0, 3, 1, 2 }; mesh.RecalculateNormals();
                root.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh; var cape = root.gameObject.AddComponent<MeshRenderer>(); ours.Add(cape);
                // Batman's cape uses the black material; the other cape wearers get a red one.
                cape.sharedMaterial = hero.Name == "Batman" ? black : MakeMaterial(new Color(.65f, .015f, .055f));
            }
            // The shield is three stacked flat discs on the left hand, each slightly further
            // forward so the inner rings show.
            if (hero.Name == "Captain America" && body.GetLeftHand()) { Transform hand = body.GetLeftHand().transform; Shape(PrimitiveType.Sphere, hand, new Vector3(0, 0, .13f), Quaternion.identity, new Vector3(.7f, .7f, .09f), MakeMaterial(new Color(.7f, .025f, .07f))); Shape(PrimitiveType.Sphere, hand, new Vector3(0, 0, .17f), Quaternion.identity, new Vector3(.52f, .52f, .065f), white); Shape(PrimitiveType.Sphere, hand, new Vector3(0, 0, .2f), Quaternion.identity, new Vector3(.35f, .35f, .04f), main); }
            // Thor's hammer is a cylinder handle with a cube head above it on the right hand.
            if (hero.Name == "Thor" && body.GetRightHand()) { Transform hand = body.GetRightHand().transform; Shape(PrimitiveType.Cylinder, hand, Vector3.up * .1f, Quaternion.identity, new Vector3(.06f, .26f, .06f), black); Shape(PrimitiveType.Cube, hand, Vector3.up * .43f, Quaternion.identity, new Vector3(.43f, .25f, .25f), white); }
            if (hero.Name == "Aquaman" && body.GetRightHand())
            {
                Transform hand = body.GetRightHand().transform; Line(hand, new[] { Vector3.down * .4f, Vector3.up * .9f }, .04f, gold);
                // The loop runs side from -1 to 1 in steps of 1, giving three prongs; side 0 is
                // the straight middle prong.
                for (int side = -1; side <= 1; side++) Line(hand, new[] { Vector3.up * .5f, new Vector3(side * .18f, .68f, 0), new Vector3(side * .18f, 1f, 0) }, .035f, gold);
            }
        }
    }
}
