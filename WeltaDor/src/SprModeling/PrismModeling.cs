/*
 * Traces a light ray in a 2D frame whose origin is the arm's rotation centre, with y pointing up.
 * The ray runs from a source on a rotating arm, through a prism side face, across the prism base
 * into a glass slide, and up to the slide's top face. The forward simulation turns arm and light
 * angles into three results: the ray's elevation inside the slide, where it lands, and a ratio of
 * beam width to footprint. ComputeInstallPosition runs the path backwards from SprAngle to find
 * the arm angle and the source's offset from the arm. Line does the analytic geometry on y = K·x +
 * B, and Plotter draws everything mirrored about x = 0 into an OpenCV image.
 */
using System;
using OpenCvSharp;

namespace WeltaDor.SprModeling;

/// <summary>
/// The geometry lives only in the properties below, and every method reads them afresh. A change
/// therefore takes effect on the next call, and no other state is kept between calls.
/// </summary>
public class PrismModeling
{
    /// <summary>
    /// Converts radians to degrees; for example π/3 gives 60.
    /// </summary>
    private double 弧度转角度(double arch)
    {
        return 180 * arch / Math.PI;
    }

    //棱镜底边长
    public double PrismWidth { get; set; } = 30;
    //棱镜底边角
    public double PrismAngle { get; set; } = Math.PI / 3;
    
    /// <summary>
    /// Degree view of PrismAngle, which stays stored in radians: the default π/3 reads as 60, and
    /// setting 45 stores π/4.
    /// </summary>
    public double PrismAngleDegree { get => 180 * PrismAngle / Math.PI; set => PrismAngle = value * Math.PI / 180; }

    //棱镜折射率
    public double PrismRI { get; set; } = 1.72;
    //棱镜底边中点到SPR平面距离
    public double PrismDown { get; set; } = 0.66;
    //SPR平面夹角
    public double SprAngle { get; set; } = 69.00 / 180 * Math.PI;
    //玻璃厚度
    public double SlideThickness { get; set; } = 1.1;
    

    //玻璃折射率
    public double SlideRI { get; set; } = 1.51;
    //安臂旋转中心距离
    private const double installAnchor = 175;
    
    /// <summary>
    /// 模拟完整光路，显示棱镜出射点在SPR平面上的水平位移，以及SPR平面的波数还原系数（棱面长度/SPR平面长度）
    /// </summary>
    /// <param name="armAngle">安臂旋转角度</param>
    /// <param name="lightAngle">入射光旋转角度</param>
    /// <param name="intallShift">安装偏移</param>
    /// <param name="LightPath">光路模拟图</param>
    /// <returns>SPR平面角度(弧度)，棱镜出射点在SPR平面上的水平位移，以及SPR平面的波数还原系数（棱面长度/SPR平面长度）</returns>
    public (double sprAngle, double shift,  double reCoeff) SimulationByInboundLight(double armAngle, double lightAngle, double intallShift, out Mat LightPath)
    {
        //棱镜底边中点
        var PrismDBPoint = new Point2d(PrismWidth / 2, -PrismDown);
        //棱镜腰边
        var PrismSideLine = new Line(PrismDBPoint, Math.Tan(PrismAngle));
        //入射光入射角
        var lightInboundAngle = (Math.PI / 2 - armAngle + lightAngle);
        //入射光发生器中心点
        var InboundLightOriginPoint = new Point2d(Math.Sin(armAngle) * installAnchor + Math.Cos(armAngle) * intallShift, -Math.Cos(armAngle) * installAnchor + Math.Sin(armAngle) * intallShift);
        //入射光直线
        var InboundLightLine = new Line(InboundLightOriginPoint, -Math.Tan(lightInboundAngle));
        //入射光到棱镜法线角
        var lightDownInboundAngle = Math.Abs(Math.PI / 2 - (PrismAngle + lightInboundAngle - Math.PI));
        //入射光入射棱镜折射角
        var lightDownRefractAngle = Math.Asin(Math.Sin(lightDownInboundAngle) / PrismRI);
        //入射光入射棱镜折射点
        var lightBePrismPoint = (InboundLightLine * PrismSideLine);
        //棱镜成像光线到入射角
        var lightPrismInboundAngle = (Math.PI / 2 - PrismAngle + lightDownRefractAngle);
        //入射光入射棱镜折射直线
        var lightBePrismLine = new Line(lightBePrismPoint, -Math.Tan(lightPrismInboundAngle));
        //入射光交棱镜底边的点
        var lightDownPrismPoint = lightBePrismLine.IntersectX(-PrismDown);
        //入射光入射玻片折射角
        var lightSlideRefractAngle = Math.Asin(Math.Sin(Math.PI / 2 - lightPrismInboundAngle) * PrismRI / SlideRI);
        //入射光入射玻片折射直线
        var lightBeSlideLine = new Line(lightDownPrismPoint, -Math.Tan(Math.PI / 2 - lightSlideRefractAngle));
        //入射光交玻片上边的点
        var lightDownSlidePoint = lightBeSlideLine.IntersectX(-PrismDown + SlideThickness);

        // Drawing part: the arm, the prism side and base, the slide top and the three ray
        // segments.
        int thickness = 4;

        // 10 pixels per unit on a 6000-pixel square, with the origin 200 pixels below the top
        // edge, so the 175 arm circle has a radius of 1750 pixels.
        var Planner = new Plotter(10, 6000, 200);
        Planner.Circle(installAnchor);
        Point2d O = new Point2d(0, 0);
        //安臂
        var IE = new Point2d(Math.Sin(armAngle) * installAnchor, -Math.Cos(armAngle) * installAnchor);
        Planner.Line(O, IE, Scalar.DarkGreen, Scalar.DarkGreen, thickness);

        // The prism side runs from the base corner to where it crosses x = 0; the mirrored copy
        // completes the apex.
        Planner.Line(PrismDBPoint, PrismSideLine.IntersectY(), Scalar.Blue, Scalar.Blue, thickness);
        Planner.Line(PrismDBPoint, new Point2d(0, -PrismDown), Scalar.Blue, Scalar.Blue, thickness);
        Planner.Line(new Point2d(0, -PrismDown + SlideThickness), new Point2d(PrismWidth / 2, -PrismDown + SlideThickness), Scalar.Blue, Scalar.Blue, thickness);
        Planner.Line(InboundLightOriginPoint, lightBePrismPoint, Scalar.Yellow, Scalar.AliceBlue, thickness);
        Planner.Line(lightBePrismPoint, lightDownPrismPoint, Scalar.Yellow, Scalar.AliceBlue, thickness);
        Planner.Line(lightDownPrismPoint, lightDownSlidePoint, Scalar.Yellow, Scalar.AliceBlue, thickness);
        // LightPath is the plotter's own Mat object, returned by reference.
        LightPath = Planner.plot;

        // Wave-number coefficient: the inbound line is moved 0.1 perpendicular to itself, and both
        // copies are traced through the helper chain to the slide top. The result is the 0.1 beam
        // width divided by the distance between the two landing points, so landing points 0.25
        // apart give 0.4.
        var tStep = 1e-1;
        var start = 空气入射至玻片顶(InboundLightLine);
        var stepped = 空气入射至玻片顶(InboundLightLine.Shift(tStep));
        var stepLength = start.DistanceTo(stepped);
        // The first value is the ray's elevation inside the slide, atan(-K), and the second is the
        // X of the point where it reaches the slide top.
        return (Math.Atan(-lightBeSlideLine.K), lightDownSlidePoint.X, tStep / stepLength);
    }

    /// <summary>
    /// Same trace as the overload above, without the drawing or the coefficient; when the geometry
    /// changes, both must be kept in step.
    /// </summary>
    public (double sprAngle, double shift) SimulationByInboundLight(double armAngle, double lightAngle, double intallShift)
    {
        //棱镜底边中点
        var PrismDBPoint = new Point2d(PrismWidth / 2, -PrismDown);
        //棱镜腰边
        var PrismSideLine = new Line(PrismDBPoint, Math.Tan(PrismAngle));
        //入射光入射角
        var lightInboundAngle = (Math.PI / 2 - armAngle + lightAngle);
        //入射光发生器中心点
        var InboundLightOriginPoint = new Point2d(Math.Sin(armAngle) * installAnchor + Math.Cos(armAngle) * intallShift, -Math.Cos(armAngle) * installAnchor + Math.Sin(armAngle) * intallShift);
        //入射光直线
        var InboundLightLine = new Line(InboundLightOriginPoint, -Math.Tan(lightInboundAngle));
        //入射光到棱镜法线角
        var lightDownInboundAngle = Math.Abs(Math.PI / 2 - (PrismAngle + lightInboundAngle - Math.PI));
        //入射光入射棱镜折射角
        var lightDownRefractAngle = Math.Asin(Math.Sin(lightDownInboundAngle) / PrismRI);
        //入射光入射棱镜折射点
        var lightBePrismPoint = (InboundLightLine * PrismSideLine);
        //棱镜成像光线到入射角
        var lightPrismInboundAngle = (Math.PI / 2 - PrismAngle + lightDownRefractAngle);
        //入射光入射棱镜折射直线
        var lightBePrismLine = new Line(lightBePrismPoint, -Math.Tan(lightPrismInboundAngle));
        //入射光交棱镜底边的点
        var lightDownPrismPoint = lightBePrismLine.IntersectX(-PrismDown);
        //入射光入射玻片折射角
        var lightSlideRefractAngle = Math.Asin(Math.Sin(Math.PI / 2 - lightPrismInboundAngle) * PrismRI / SlideRI);
        //入射光入射玻片折射直线
        var lightBeSlideLine = new Line(lightDownPrismPoint, -Math.Tan(Math.PI / 2 - lightSlideRefractAngle));
        //入射光交玻片上边的点
        var lightDownSlidePoint = lightBeSlideLine.IntersectX(-PrismDown + SlideThickness);

        return (Math.Atan(-lightBeSlideLine.K), lightDownSlidePoint.X);
    }

    
    /// <summary>
    /// Right end of the prism base, at x = PrismWidth / 2; the left end exists only as its mirror
    /// in the drawing.
    /// </summary>
    private Point2d 棱镜底边顶点 => new Point2d(PrismWidth / 2, -PrismDown);
    /// <summary>
    /// Prism side through that corner, rising at PrismAngle; with the default π/3 its slope is
    /// about 1.732.
    /// </summary>
    private Line 棱镜腰边 => new Line(棱镜底边顶点, Math.Tan(PrismAngle));
    
    /// <summary>
    /// Refracts a ray from air into the prism at the side face. The angle to the face normal is the
    /// ray's elevation plus PrismAngle minus π/2, and Snell's law divides its sine by PrismRI. The
    /// refracted angle is then turned back into a slope through the entry point.
    /// </summary>
    public Line 空气入射棱镜(Line light)
    {
        //入射光交棱镜腰边的点
        var lightBePrismPoint = light * 棱镜腰边;
        //入射光入射棱镜入射角
        var lightDownInboundAngle = (light.ElevationAngleLeft + PrismAngle - Math.PI / 2);
        var lightDownRefractAngle = Math.Asin(Math.Sin(lightDownInboundAngle) / PrismRI);
        var lightPrismInboundAngle = (Math.PI / 2 - PrismAngle + lightDownRefractAngle);
        //入射光入射棱镜折射直线
        return new Line(lightBePrismPoint, -Math.Tan(lightPrismInboundAngle));
    }
    
    /// <summary>
    /// Refracts a ray that meets the prism base (y = -PrismDown) into the slide using Snell's law
    /// with PrismRI over SlideRI, measured from the base normal. If that sine product exceeds 1,
    /// Math.Asin returns NaN and the returned line carries NaN.
    /// </summary>
    public Line 棱镜入射玻片(Line light)
    {
        //入射光交棱镜底边的点
        var lightDownPrismPoint = light.IntersectX(-PrismDown);
        //入射光入射玻片折射角
        var lightSlideRefractAngle = Math.Asin(Math.Sin(Math.PI / 2 - light.ElevationAngleLeft) * PrismRI / SlideRI);
        //入射光入射玻片折射直线
        return new Line(lightDownPrismPoint, -Math.Tan(Math.PI / 2 - lightSlideRefractAngle));
    }
    
    /// <summary>
    /// Chains both refractions and returns the point where the ray reaches the slide top; the
    /// wave-number coefficient above is computed through this path.
    /// </summary>
    public Point2d 空气入射至玻片顶(Line light)
    {
        return 棱镜入射玻片(空气入射棱镜(light)).IntersectX(-PrismDown + SlideThickness);
    }

    /// <summary>
    /// 用于计算安装点偏移
    /// </summary>
    /// <param name="installAngle">安臂转角</param>
    /// <param name="simulationPlot">模拟图</param>
    /// <returns>
    /// (Shift:棱镜出射点折射至SPR平面后的位置偏移,SPRAngle:目标SPR角度)
    /// </returns>
    public (double, double) ComputeInstallPosition(double installAngle, out Mat simulationPlot)
    {
        // Works backwards. The ray starts where x = 0 meets the slide top and runs down at
        // SprAngle from the vertical to the prism base. It refracts into the prism and out through
        // the side face into air. Finally, the arm angle and source offset are found that put the
        // source on that outgoing ray.
        var majorVertex_PrismCenter = new Point2d(PrismWidth / 2, -PrismDown);
        var prismSideLine = new Line(majorVertex_PrismCenter, Math.Tan(PrismAngle));

        var slideTopPoint = new Point2d(0, -PrismDown + SlideThickness);
        var sprPlaneLine = new Line(slideTopPoint, -Math.Tan(Math.PI / 2 - SprAngle));

        var refractToSlideThickness = sprPlaneLine.IntersectX(-PrismDown);
        // Snell's law from slide to prism: with the defaults, sin 69°·1.51/1.72 ≈ 0.82, about 55°.
        var sprRefractAngle = Math.Asin(Math.Sin(SprAngle) * SlideRI / PrismRI);

        var refractToSlideThicknessLine = new Line(refractToSlideThickness, -Math.Tan(Math.PI / 2 - sprRefractAngle));
        var prismRefractedToSlideLight = prismSideLine * refractToSlideThicknessLine;

        // Exit refraction at the side face. Inside, the angle to the face normal is PrismAngle
        // minus sprRefractAngle, about 5° with the defaults; multiplied through PrismRI it becomes
        // about 8.6° in air.
        var angleOfIncidence = Math.Asin(Math.Sin(PrismAngle - sprRefractAngle) * PrismRI);
        var eulerCorrectedIncidenceAngle = Math.PI / 2 - PrismAngle + angleOfIncidence;

        var incidenceLine = new Line(prismRefractedToSlideLight, -Math.Tan(eulerCorrectedIncidenceAngle));
        // Arm angle from the downward vertical, derived from the outgoing ray's direction and
        // installAngle; it is returned as the second value.
        var installCenterAngle = Math.PI / 2 - (eulerCorrectedIncidenceAngle - installAngle);

        var installShaftEndpoint = new Point2d(installAnchor * Math.Sin(installCenterAngle),
            -installAnchor * Math.Cos(installCenterAngle));
        // The line through the arm end with slope tan(installCenterAngle) is perpendicular to the
        // arm, so its crossing with the outgoing ray is where the source must sit across the arm.
        var incidencePoint = new Line(installShaftEndpoint, Math.Tan(installCenterAngle)) * incidenceLine;

        // Signed distance along that perpendicular: positive when the crossing lies at a larger X
        // than the arm end, negative otherwise, including equal X.
        var shift = incidencePoint.DistanceTo(installShaftEndpoint) * (incidencePoint.X > installShaftEndpoint.X ? 1 : -1);

        // 仿真
        int thickness = 4;

        // 20 pixels per unit, twice the scale of the forward drawing, on the same 6000-pixel
        // canvas.
        var Planner = new Plotter(20, 6000, 200);

        Planner.Circle(installAnchor);
        Planner.Line(majorVertex_PrismCenter, prismSideLine.IntersectY(), Scalar.Blue, Scalar.Blue,
            thickness);
        Planner.Line(majorVertex_PrismCenter, new Point2d(0, -PrismDown), Scalar.Blue, Scalar.Blue, thickness);
        Planner.Line(new Point2d(0, -PrismDown + SlideThickness),
            new Point2d(PrismWidth / 2, -PrismDown + SlideThickness), Scalar.Blue, Scalar.Blue, thickness);
        Planner.Line(slideTopPoint, refractToSlideThickness, Scalar.Yellow,
            Scalar.AliceBlue, thickness);
        Planner.Line(refractToSlideThickness, prismRefractedToSlideLight, Scalar.Yellow, Scalar.AliceBlue, thickness);

        Point2d O = new Point2d(0, 0);

        Planner.Line(O, installShaftEndpoint, Scalar.DarkGreen, Scalar.DarkGreen, thickness);
        Planner.Line(installShaftEndpoint, incidencePoint, Scalar.DarkGreen, Scalar.DarkGreen, thickness);
        Planner.Line(prismRefractedToSlideLight, incidencePoint, Scalar.Yellow, Scalar.AliceBlue, thickness);
        simulationPlot = Planner.plot;

        return (shift, installCenterAngle);
    }
    /// <summary>
    /// 用于计算安装点偏移
    /// </summary>
    /// <param name="installAngle">安臂转角</param>
    /// <returns>
    /// (Shift:棱镜出射点折射至SPR平面后的位置偏移,SPRAngle:目标SPR角度)
    /// </returns>
    public (double, double) ComputeInstallPosition(double installAngle)
    {
        // Same computation as the overload above, without the drawing.
        var majorVertex_PrismCenter = new Point2d(PrismWidth / 2, -PrismDown);
        var prismSideLine = new Line(majorVertex_PrismCenter, Math.Tan(PrismAngle));

        var slideTopPoint = new Point2d(0, -PrismDown + SlideThickness);
        var sprPlaneLine = new Line(slideTopPoint, -Math.Tan(Math.PI / 2 - SprAngle));

        var refractToSlideThickness = sprPlaneLine.IntersectX(-PrismDown);
        var sprRefractAngle = Math.Asin(Math.Sin(SprAngle) * SlideRI / PrismRI);

        var refractToSlideThicknessLine = new Line(refractToSlideThickness, -Math.Tan(Math.PI / 2 - sprRefractAngle));
        var prismRefractedToSlideLight = prismSideLine * refractToSlideThicknessLine;

        var angleOfIncidence = Math.Asin(Math.Sin(PrismAngle - sprRefractAngle) * PrismRI);
        var eulerCorrectedIncidenceAngle = Math.PI / 2 - PrismAngle + angleOfIncidence;

        var incidenceLine = new Line(prismRefractedToSlideLight, -Math.Tan(eulerCorrectedIncidenceAngle));
        var installCenterAngle = Math.PI / 2 - (eulerCorrectedIncidenceAngle - installAngle);

        var installShaftEndpoint = new Point2d(installAnchor * Math.Sin(installCenterAngle),
            -installAnchor * Math.Cos(installCenterAngle));
        var incidencePoint = new Line(installShaftEndpoint, Math.Tan(installCenterAngle)) * incidenceLine;

        var shift = incidencePoint.DistanceTo(installShaftEndpoint) * (incidencePoint.X > installShaftEndpoint.X ? 1 : -1);

        return (shift, installCenterAngle);
    }

    /// <summary>
    /// Line in the form y = K·x + B. Vertical lines get an infinite K, and horizontal lines make
    /// IntersectX divide by zero.
    /// </summary>
    public struct Line
    {
        public double K, B;
        /// <summary>
        /// Elevation angle taken with the sign of -K; a slope of -1 gives π/4.
        /// </summary>
        public double ElevationAngleLeft => Math.Atan(-K);

        public Line(Point2d p1, Point2d p2)
        {
            // Two points with equal X give an infinite K, or NaN if the points coincide.
            K = (p1.Y - p2.Y) / (p1.X - p2.X);
            B = p1.Y - K * p1.X;
        }
        
        public Line(Point2d p1, double k)
        {
            K = k;
            B = p1.Y - K * p1.X;
        }
        
        /// <summary>
        /// Point where the line reaches height y; with K = 2, B = 1 and y = 5 it is (2, 5).
        /// </summary>
        public Point2d IntersectX(double y = 0)
        {
            return new Point2d((y - B) / K, y);
        }
        
        public Point2d IntersectY(double x = 0)
        {
            return new Point2d(x, K * x + B);
        }

        /// <summary>
        /// Intersection of two lines. Parallel lines give a zero divisor, so X becomes infinite or
        /// NaN.
        /// </summary>
        public static Point2d operator *(Line l1, Line l2)
        {
            var x = (l2.B - l1.B) / (l1.K - l2.K);
            var y = l1.K * x + l1.B;
            return new Point2d(x, y);
        }

        /// <summary>
        /// Moves the line parallel to itself by changing only B; direction is the slope of the
        /// move. By default it is the normal slope -1/K, so B changes by length·√(1+K²) and the two
        /// lines end up length apart. For example, K = 1 and length 0.1 give direction -1, xd ≈
        /// -0.707, and B lowered by about 0.1414.
        /// </summary>
        public Line Shift(double length, double direction = double.NaN)
        {
            if (double.IsNaN(direction))
            {
                direction = -1 / K;
            }

            // K = 0 makes the default direction -∞, so a horizontal line moves straight down by
            // length; a +∞ direction moves it up.
            if (double.IsInfinity(direction))
            {
                return new Line
                {
                    K = K,
                    B = B + length * (direction > 0 ? 1 : -1)
                };
            }
            else
            {
                // xd is the vertical part of a unit step along the direction slope; dividing
                // length by it turns the move into a change of B.
                var xd = direction / (Math.Sqrt(direction*direction + 1));
                return new Line
                {
                    K = K,
                    B = B + length / xd
                };
            }
        }
    }

    /// <summary>
    /// Maps model units onto a square 8-bit, 3-channel Mat. Pixel X is CentX plus units·PixPerMM,
    /// and pixel Y is CentY minus units·PixPerMM, so model y points up.
    /// </summary>
    public class Plotter
    {
        int PixPerMM { get; set; }
        int CentY { get; set; }
        int CentX { get; set; }

        public Mat plot;

        public Plotter(int pixPerMM, int edgePix, int centerY)
        {
            plot = new Mat(edgePix, edgePix, MatType.CV_8UC3, Scalar.All(0));
            PixPerMM = pixPerMM;
            CentY = centerY;
            CentX = edgePix / 2;
        }

        /// <summary>
        /// Circle around the model origin; the radius is truncated to whole pixels.
        /// </summary>
        public void Circle(double rad)
        {
            var pixRad = (int)(rad * PixPerMM);
            plot.Circle(new Point(CentX, CentY), pixRad, Scalar.White, 4, LineTypes.AntiAlias);
        }

        /// <summary>
        /// Draws the segment in color1 and its mirror about x = 0 in color2. Casting to int
        /// truncates toward zero: with 10 pixels per unit and CentY 200, y = -0.66 lands on pixel
        /// row 206.
        /// </summary>
        public void Line(Point2d p1, Point2d p2, Scalar color1, Scalar color2, int thickness = 1)
        {
            var x1 = (int)(p1.X * PixPerMM);
            var y1 = CentY - (int)(p1.Y * PixPerMM);
            var x2 = (int)(p2.X * PixPerMM);
            var y2 = CentY - (int)(p2.Y * PixPerMM);

            plot.Line(CentX + x1, y1, CentX + x2, y2, color1, thickness, LineTypes.AntiAlias);
            plot.Line(CentX - x1, y1, CentX - x2, y2, color2, thickness, LineTypes.AntiAlias);
        }

    }

    /// <summary>
    /// Stores the inbound light settings in degrees; the radian properties convert on every read
    /// and write, so both views always agree.
    /// </summary>
    public class InboundLightModel
    {
        public double LightRotationDegreeAngle { get; set; }

        public double LightRotation
        {
            get => LightRotationDegreeAngle * Math.PI / 180;
            set => LightRotationDegreeAngle = value * 180 / Math.PI;
        }

        /// <summary>
        /// The arm angle defaults to 50 degrees, which ArmRotation reads as about 0.873 radians.
        /// </summary>
        public double ArmRotationDegreeAngle { get; set; } = 50;

        public double ArmRotation
        {
            get => ArmRotationDegreeAngle * Math.PI / 180;
            set => ArmRotationDegreeAngle = value * 180 / Math.PI;
        }

        public double InstallShift { get; set; }
    }
}
