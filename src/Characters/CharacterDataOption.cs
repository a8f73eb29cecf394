/*
 * Immutable record that pairs an identifier with a display label; both values are set once, by the
 * constructor or an init accessor, and never change afterwards.
 */
namespace NormeFen.Aetheris.Characters;
internal sealed record CharacterDataOption
{
    private readonly string id;
    private readonly string label;
    public string Id
    {
        get
        {
            return id;
        }
        init
        {
            id = value;
        }
    }
    public string Label
    {
        get
        {
            return label;
        }
        init
        {
            label = value;
        }
    }
    public CharacterDataOption(string Id, string Label)
    {
        id = Id;
        label = Label;
    }
}
