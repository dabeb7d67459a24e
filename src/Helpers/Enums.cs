/*
 * Enumerations for card alignment, export topics, mask marks and when they apply, QSL table
 * borders, QSL vertical placement and sheet label shapes, each member numbered explicitly.
 */
namespace SysaBex.Helpers;

public enum CardHAlign
{
    Left = 0,
    Center = 1,
    Right = 2,
}

public enum CardVAlign
{
    Top = 0,
    Middle = 1,
    Baseline = 2,
    Bottom = 3,
}

public enum ExportTopic
{
    Adif = 0,
    Cabrillo = 1,
    QslTemplates = 2,
    Macros = 3,
    Messages = 4,
    Activations = 5,
}

public enum MaskMarkKind
{
    Block = 0,
    Cross = 1,
    Text = 2,
    Ellipse = 3,
    Rectangle = 4,
}

public enum MaskMarkWhen
{
    Always = 0,
    QslReceived = 1,
    QslNotReceived = 2,
    FieldFilled = 3,
    FieldEmpty = 4,
    FieldIs = 5,
    FieldContains = 6,
}

public enum QslTableBorder
{
    None = 0,
    Rows = 1,
    Grid = 2,
}

public enum QslVAlign
{
    /// <summary>
    /// Bottom is 0, so it is the default for an unset QslVAlign.
    /// </summary>
    Bottom = 0,
    Top = 1,
}

public enum SheetLabelShape
{
    Rectangle = 0,
    RoundedRectangle = 1,
}
