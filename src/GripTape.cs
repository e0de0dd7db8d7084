/*
 * Lists bat handedness and grip tape colours, numbered None = 0 through Purple = 6.
 */
namespace BonkTogether {
    public enum BatHandedness {
        Right = 0,
        Left  = 1
    }

    public enum GripTape {
        None = 0,
        Cream,
        Charcoal,
        Red,
        Blue,
        Green,
        Purple
    }
}
