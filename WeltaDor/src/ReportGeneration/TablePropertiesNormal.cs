using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace WeltaDor.ReportGeneration;

public class TablePropertiesNormal : TableProperties
{
    public TablePropertiesNormal()
    {
        // AppendChild returns the appended TableStyle, so Val is set on the child. The style goes
        // in before the borders, as the schema order requires.
        this.AppendChild<TableStyle>(new TableStyle()).Val = new StringValue("GridTable");

        TopBorder topBorder1 = new TopBorder();
        topBorder1.Val = new EnumValue<BorderValues>(BorderValues.Single);
        topBorder1.Size = (UInt32Value)8U;
        topBorder1.Color = "000000";

        BottomBorder bottomBorder1 = new BottomBorder();
        bottomBorder1.Val = new EnumValue<BorderValues>(BorderValues.Single);
        bottomBorder1.Size = (UInt32Value)8U;
        bottomBorder1.Color = "000000";

        LeftBorder leftBorder1 = new LeftBorder();
        leftBorder1.Val = new EnumValue<BorderValues>(BorderValues.Single);
        leftBorder1.Size = (UInt32Value)8U;
        leftBorder1.Color = "000000";

        RightBorder rightBorder1 = new RightBorder();
        rightBorder1.Val = new EnumValue<BorderValues>(BorderValues.Single);
        rightBorder1.Size = (UInt32Value)8U;
        rightBorder1.Color = "000000";

        InsideHorizontalBorder insideHorizontalBorder1 = new InsideHorizontalBorder();
        insideHorizontalBorder1.Val = new EnumValue<BorderValues>(BorderValues.Single);
        // Inside lines are half the outer width, 4 / 8 = 0.5 pt against 1 pt for the outer edges.
        insideHorizontalBorder1.Size = (UInt32Value)4U;
        insideHorizontalBorder1.Color = "000000";

        InsideVerticalBorder insideVerticalBorder1 = new InsideVerticalBorder();
        insideVerticalBorder1.Val = new EnumValue<BorderValues>(BorderValues.Single);
        insideVerticalBorder1.Size = (UInt32Value)4U;
        insideVerticalBorder1.Color = "000000";

        this.AppendChild(new TableBorders(
                topBorder1,
                bottomBorder1,
                leftBorder1,
                rightBorder1,
                insideHorizontalBorder1,
                insideVerticalBorder1));
    }
}
