using ExternalTools.Common.Animation;
using ExternalTools.Common.Tools;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ExternalTools.Common.UI
{
    /// <summary>
    /// Những class cần truy cập vào đối tượng này cần kế thừa lớp ICameraViewportChanged để nhận được event khi viewport của camera hoặc RenderArea thay đổi
    /// </summary>
	[ExecuteInEditMode, RequireComponent(typeof(RectTransform))]
	[DisallowMultipleComponent]
	public class RenderArea : UIBehaviour
	{
        /// <summary>
        /// Cameras whose viewport is set to this area's screen rectangle.
        /// </summary>
        public Camera[] m_camera;
		public bool forceConstantSize;
		
		private RectTransform _rectTransform;
		/// <summary>
		/// Static, so the last rectangle is shared by every RenderArea; a matching rectangle from
		/// another instance does not trigger a recalculation unless the cameras differ.
		/// </summary>
		private static Rect _lastRect;
		private Camera[] _lastCamera;
        public InterfaceDelegate<ICameraViewportChanged> IDCameraViewportChanged = new InterfaceDelegate<ICameraViewportChanged>();
        public bool UpdateRect = true;

        public interface ICameraViewportChanged
		{
			void OnCameraViewportChanged();
		}

		protected override void Awake()
		{
            base.Awake();
			// cache RectTransform
			_rectTransform = GetComponent<RectTransform>();
		}

		protected void LateUpdate()
		{
			// If renderareas need to be update
			if (UpdateRect == false)
				return;

			Rect rect = GetRect();

			// only recalculate if we have camera
			if (rect != _lastRect || CamerasChanged())
			{
				// Empty or collapsed rectangles are ignored, so the cameras keep their last
				// viewport.
				if (rect.width > 0 && rect.height > 0)
				{
					// save the last rect
					_lastRect = rect;
					// This stores the array reference, so changes made inside the same array are
					// not seen by CamerasChanged.
					_lastCamera = m_camera;
					// reposition the camera
					Recalculate();
				}
			}
		}

		/// <summary>
		/// Has one of cameras changed ?
		/// </summary>
		/// <returns></returns>
		private bool CamerasChanged()
		{
            if (m_camera != null && _lastCamera == null)
                return true;

            if (m_camera == null && _lastCamera != null)
                return true;

			if (m_camera == null && _lastCamera == null)
				return false;

            if (m_camera.Length != _lastCamera.Length)
                return true;

            for(int i = 0; i < m_camera.Length; ++i)
            {
                if (m_camera[i] != _lastCamera[i])
                    return true;
            }

			return false;
		}

		/// <summary>
		/// Recalculate the rect
		/// </summary>
		private void Recalculate()
		{
            if (UpdateRect == false)
                return;

            if (m_camera != null && m_camera.Length > 0)
            {
                foreach (Camera cam in m_camera)
				{
					if(cam != null)
						cam.rect = _lastRect;
				}
                
                for(int i = 0; i < IDCameraViewportChanged.Count; ++i)
                    IDCameraViewportChanged[i].OnCameraViewportChanged();
            }
		}

		public Rect GetRect()
		{
			if (_rectTransform == null)
				return new Rect();

			Rect cultureRect = UtilsRectTransform.GetRectTransformToScreenSpace(_rectTransform);
			// transform to 0 to 1 rect
			Rect computedRect = new Rect(cultureRect.x / Screen.width, cultureRect.y / Screen.height, cultureRect.width / Screen.width, cultureRect.height / Screen.height);

			// Shifts the rectangle back on screen without resizing, so the camera's aspect does
			// not change; this cannot fit a rectangle larger than the screen.
			if (forceConstantSize)
			{
				if (computedRect.xMin < 0)
					computedRect.x += 0 - computedRect.xMin;
				if (computedRect.xMax > 1)
					computedRect.x += 1 - computedRect.xMax;
				if (computedRect.yMin < 0)
					computedRect.y += 0 - computedRect.yMin;
				if (computedRect.yMax > 1)
					computedRect.y += 1 - computedRect.yMax;
			}
			
			return computedRect;
		}
	}
}
