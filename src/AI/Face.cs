using System.Drawing;

namespace BrimeDor.AI;

/// <summary>Detected face: bounding box, landmarks and score.</summary>
public record Face(RectangleF Box, PointF[] Landmarks, float Score);
