// Bishop, Knight, Queen and King move their own way; any other piece moves orthogonally.
public enum ChessPiece {
    Rook,
    Bishop,
    Knight,
    Queen,
    King,
}
