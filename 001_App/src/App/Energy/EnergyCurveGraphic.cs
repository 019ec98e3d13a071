/*
 * Draws an energy curve as a UI mesh, mapping data points from a data rect into this graphic's
 * rect. Points before solidUntilX are drawn with the solid line color, and points from there on
 * use dashed forecast styling. Each rebuild adds the optional fill under the curve first, then the
 * line segments, then square joints at the interior solid points. Colors are taken from the
 * current UI skin while the graphic is enabled.
 */
using System.Collections.Generic;
using ExternalTools.Common.UI;
using UnityEngine;
using UnityEngine.UI;




namespace App.Energy {
	[RequireComponent(typeof(CanvasRenderer))]
	public class EnergyCurveGraphic : MaskableGraphic {
		
		private const UISkinDefinition.SkinColorDefinitions LINE_SKIN = UISkinDefinition.SkinColorDefinitions.Red5;
		private const UISkinDefinition.SkinColorDefinitions FILL_SKIN = UISkinDefinition.SkinColorDefinitions.Red3;
		private const UISkinDefinition.SkinColorDefinitions FORECAST_SKIN = UISkinDefinition.SkinColorDefinitions.RedBabyPale;
		private const UISkinDefinition.SkinColorDefinitions FORECAST_FILL_SKIN = UISkinDefinition.SkinColorDefinitions.RedPale;
		private const float FILL_ALPHA = 0.22f;
		private const float FORECAST_FILL_ALPHA = 0.10f;

		public Color forecastColor = new Color(0.45f, 0.5f, 0.6f, 1f);
		public Color fillColor = new Color(0.36f, 0.40f, 0.90f, 0.22f);
		public Color forecastFillColor = new Color(0.45f, 0.5f, 0.6f, 0.10f);
		public float thickness = 4f;
		public float dashLength = 14f;
		public float dashGap = 10f;
		public bool drawFill = true;

		/// <summary>
		/// Shared empty list, so a curve that was never set or was set to null draws nothing
		/// instead of failing.
		/// </summary>
		private List<Vector2> _points = _empty;
		private Rect _data = new Rect(0f, 0f, 1f, 1f);
		private float _solidUntilX = float.PositiveInfinity;
		private static readonly List<Vector2> _empty = new List<Vector2>();

		/// <summary>
		/// The list is kept as given and read on each mesh rebuild; SetVerticesDirty schedules that
		/// rebuild.
		/// </summary>
		public void SetCurve(List<Vector2> points, Rect data, float solidUntilX) {
			_points = points ?? _empty;
			_data = data;
			_solidUntilX = solidUntilX;
			SetVerticesDirty();
		}

		override protected void OnEnable() {
			base.OnEnable();
			
			ApplySkin();
			// Subscribed on enable and removed on disable, so skin changes reach only active
			// graphics.
			UISkinManager.onSkinChanged += ApplySkin;
		}

		override protected void OnDisable() {
			UISkinManager.onSkinChanged -= ApplySkin;
			base.OnDisable();
		}

		override protected void OnPopulateMesh(VertexHelper vh) {
			vh.Clear();
			if (_points.Count < 2)
				return;
			if (_data.width <= 0f || _data.height <= 0f) return;
			Rect r = GetPixelAdjustedRect();

			float floorY = r.yMin;

			if (drawFill) {
				// Each fill quad runs from the floor to the segment, and its style is chosen by
				// the segment's start point.
				for (int i = 0; i < _points.Count - 1; i++) {
					Vector2 a = ToLocal(_points[i], r);
					Vector2 b = ToLocal(_points[i + 1], r);
					bool forecast = _points[i].x >= _solidUntilX;
					AddQuad(vh, new Vector2(a.x, floorY), new Vector2(a.x, a.y),
						new Vector2(b.x, b.y), new Vector2(b.x, floorY), forecast ? forecastFillColor : fillColor);
				}
			}
			
			for (int i = 0; i < _points.Count - 1; i++) {
				Vector2 a = ToLocal(_points[i], r);
				Vector2 b = ToLocal(_points[i + 1], r);

				// A segment that crosses the boundary is split at the interpolated point. Example:
				// (0,10) to (4,20) with solidUntilX 1 gives t 0.25 and a cut at (1, 12.5).
				if (_points[i].x < _solidUntilX && _points[i + 1].x > _solidUntilX) {
					Vector2 cut = ToLocal(new Vector2(_solidUntilX,
						Mathf.Lerp(_points[i].y, _points[i + 1].y,
							Mathf.InverseLerp(_points[i].x, _points[i + 1].x, _solidUntilX))), r);
					AddSegment(vh, a, cut, color, false);
					AddSegment(vh, cut, b, forecastColor, true);
				}
				else {
					bool forecast = _points[i].x >= _solidUntilX;
					AddSegment(vh, a, b, forecast ? forecastColor : color, forecast);
				}
			}
			
			// Square caps at interior solid points close the gaps between thick segments at bends;
			// the end points get none.
			for (int i = 1; i < _points.Count - 1; i++) {
				Vector2 p = ToLocal(_points[i], r);
				if (_points[i].x >= _solidUntilX)
					continue;
				float h = thickness * 0.5f;
				AddQuad(vh, new Vector2(p.x - h, p.y - h), new Vector2(p.x - h, p.y + h),
					new Vector2(p.x + h, p.y + h), new Vector2(p.x + h, p.y - h), color);
			}
		}

		private void ApplySkin() {
			UISkinModel model = UISkinManager.currentModel;
			if (model == null)
				return;
			Color fill = model.GetColor(FILL_SKIN);
			Color forecastFill = model.GetColor(FORECAST_FILL_SKIN);
			
			color = model.GetColor(LINE_SKIN);
			forecastColor = model.GetColor(FORECAST_SKIN);
			// The skin supplies only the hue; alpha is fixed at 0.22 for the solid fill and 0.10
			// for the forecast fill.
			fillColor = new Color(fill.r, fill.g, fill.b, FILL_ALPHA);
			forecastFillColor = new Color(forecastFill.r, forecastFill.g, forecastFill.b, FORECAST_FILL_ALPHA);

			SetVerticesDirty();
		}

		/// <summary>
		/// Y is clamped to the rect, and X is not. Example: data (0,0,10,100) into rect
		/// (0,0,200,50) maps (5,120) to (100,50).
		/// </summary>
		private Vector2 ToLocal(Vector2 dataPoint, Rect r) {
			float nx = (dataPoint.x - _data.xMin) / _data.width;
			float ny = (dataPoint.y - _data.yMin) / _data.height;
			return new Vector2(
				r.xMin + nx * r.width,
				r.yMin + Mathf.Clamp01(ny) * r.height);
		}

		private void AddSegment(VertexHelper vh, Vector2 a, Vector2 b, Color c, bool dashed) {
			if (!dashed) {
				AddThickLine(vh, a, b, c);
				return;
			}
			float d = Vector2.Distance(a, b);
			if (d <= 0.01f)
				return;
			Vector2 dir = (b - a) / d;
			// Each dash starts one dash length plus one gap after the last, with a minimum step of
			// 1 so the loop always advances. Example: 14+10=24 over length 50 gives dashes 0-14,
			// 24-38 and 48-50.
			float step = Mathf.Max(dashLength + dashGap, 1f);
			for (float s = 0f; s < d; s += step)
				AddThickLine(vh, a + dir * s, a + dir * Mathf.Min(s + dashLength, d), c);
		}

		private void AddThickLine(VertexHelper vh, Vector2 a, Vector2 b, Color c) {
			Vector2 delta = b - a;
			float len = delta.magnitude;
			if (len <= 0.001f)
				return;
			// The perpendicular of the direction is scaled to half the thickness, so the quad is
			// centered on the segment.
			Vector2 normal = new Vector2(-delta.y, delta.x) / len * (thickness * 0.5f);
			AddQuad(vh, a - normal, a + normal, b + normal, b - normal, c);
		}

		private void AddQuad(VertexHelper vh, Vector2 v0, Vector2 v1, Vector2 v2, Vector2 v3, Color c) {
			// Indices are offset from the current vertex count so that triangles refer to the four
			// vertices just added.
			int i = vh.currentVertCount;
			UIVertex v = UIVertex.simpleVert;
			v.color = c;
			v.position = v0; vh.AddVert(v);
			v.position = v1; vh.AddVert(v);
			v.position = v2; vh.AddVert(v);
			v.position = v3; vh.AddVert(v);
			vh.AddTriangle(i, i + 1, i + 2);
			vh.AddTriangle(i, i + 2, i + 3);
		}
	}
}
