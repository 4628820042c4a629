using UnityEngine;

namespace RepoHudPlus
{
    public partial class HudPlus : MonoBehaviour
    {
        // The sprites of one rarity are made on its first token and kept for the session; the
        // triangles and the centre markers are shared by all rarities.
        void EnsureTokenSprites(int rarity)
        {
            if (coinSprites[rarity] == null)
            {
                // The coin is drawn in the rarity's colour, its rim a darker shade of it.
                Color fill = RarityColor(TokenData.RarityName[rarity]);
                coinSprites[rarity] = MakeCoin(Color.Lerp(fill, Color.black, 0.45f), fill);
            }
            if (pieceSprites[rarity] == null)
            {
                // No shard art exists: each piece is a blank placeholder, one per wedge of
                // TokenData.
                var pieces = new Sprite[TokenData.PiecePivot[rarity].Length];
                for (int i = 0; i < pieces.Length; i++) pieces[i] = BlankSprite();
                pieceSprites[rarity] = pieces;
            }
            // The moon alert may have made the check and cross already; they are shared.
            if (triRedSprite == null) triRedSprite = BlankSprite();
            if (triYellowSprite == null) triYellowSprite = BlankSprite();
            if (checkSprite == null) checkSprite = BlankSprite();
            if (crossSprite == null) crossSprite = BlankSprite();
        }
    }
}

namespace RepoHudPlus
{
    // How each rarity's coin splits: one wedge per piece, in sprite units (0..1 across the
    // sprite, y up). Rarity 0 breaks into 4 pieces, each higher rarity into one more.
    internal static class TokenData
    {
        // The names RarityColor knows, by rarity index (as ParseRarity gives it).
        public static readonly string[] RarityName = { "common", "uncommon", "rare", "ultrarare" };
        // The point each piece turns about: its wedge's centroid.
        public static readonly Vector2[][] PiecePivot = new Vector2[4][];
        // The unit direction each piece flies off in: out from the centre through its centroid.
        public static readonly Vector2[][] PieceDir = new Vector2[4][];

        static TokenData()
        {
            // The coin's radius in the sprite: MakeCoin draws 50.4 px in a 160 px square.
            const float radius = 50.4f / 160f;
            for (int r = 0; r < 4; r++)
            {
                int n = 4 + r;
                float wedge = 2f * Mathf.PI / n;
                // A sector's centroid lies 4·R·sin(a/2) / (3a) from the centre (a the sector angle).
                float c = 4f * radius * Mathf.Sin(wedge / 2f) / (3f * wedge);
                PiecePivot[r] = new Vector2[n];
                PieceDir[r] = new Vector2[n];
                for (int k = 0; k < n; k++)
                {
                    // Each rarity's cracks start at another angle, so the coins break differently.
                    float a = (k + 0.5f) * wedge + r * 0.4f;
                    var d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                    PieceDir[r][k] = d;
                    PiecePivot[r][k] = new Vector2(0.5f, 0.5f) + d * c;
                }
            }
        }
    }
}
