namespace ChordPlayer.Licensing;

/// What is wrong with a saved license token, if anything.
public enum LicenseProblem
{
    None,
    Missing,
    Malformed,
    BadSignature,
    WrongProduct,
    OtherMachine,
    Expired,
}
