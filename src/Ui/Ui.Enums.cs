/*
 * Declares menu navigation inputs, text alignments and button styles as enums.
 */
namespace StreetsOfLS.Ui
{
    public enum Nav { Up, Down, Left, Right, Enter }
    public enum Align { Left, Center, Right }
    public enum BtnStyle { Normal, Primary, Danger, Ghost, Tab, Select, Off }
}
