// Stand-in for the game's player building and crafting knowledge: the pieces and recipes a player knows (each
// newly learnt one is printed), the build mode a tool's piece table puts the player in, and whether this frame's
// input goes to the player (TakeInput).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public partial class Player
{
    private readonly HashSet<string> m_knownPieces = new HashSet<string>();
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private PieceTable m_buildPieces;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlaceMode(PieceTable buildPieces) { m_buildPieces = buildPieces; }

    private void AddKnownPiece(Piece piece)
    {
        if (m_knownPieces.Add(piece.m_name)) Console.WriteLine("[Game] " + GetPlayerName() + " learnt the piece " + piece.m_name);
    }

    private void AddKnownRecipe(Recipe recipe)
    {
        if (m_knownRecipes.Add(recipe.name)) Console.WriteLine("[Game] " + GetPlayerName() + " learnt the recipe " + recipe.name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() { return true; }
}
