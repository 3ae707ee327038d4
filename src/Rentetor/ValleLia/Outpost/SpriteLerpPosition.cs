/*
 * Slides the container from a start point to an end point at a fixed, tick-counted speed, then
 * idles a random number of ticks and starts again from a newly chosen start. The start and end can
 * be scattered sideways across a band of the given width. Enabling registers the tick callback and
 * picks the first pair of points. After that, each tick either uses up one wait tick or advances
 * the lerp, and finishing a pass picks new points and a new wait.
 */
using UnityEngine;

namespace Rentetor.ValleLia.Outpost
{
    public class SpriteLerpPosition : MonoBehaviour
    {
        [SerializeField] private int _waitMin = default;
        [SerializeField] private int _waitMax = default;
        [SerializeField] private Transform _container = default;
        [SerializeField] private bool _randomArea = default;
        [SerializeField] private float _width = default;
        [SerializeField] private Transform _from = default;
        [SerializeField] private Transform _to = default;
        [SerializeField] private float _duration = 1f;

        /// <summary>
        /// Unit direction from the from point to the to point, used only to build the sideways
        /// offset in the random-area case.
        /// </summary>
        private Vector3 _normal => (To.position - _from.position).normalized;
        private float _distance => Vector3.Distance(_fromPosition, _toPosition);
        private int _count = default;
        private int _wait = default;
        private Vector3 _fromPosition = default;
        private Vector3 _toPosition = default;

        public Transform Container => _container;
        public Transform From => _from;
        public Transform To => _to;

        private void OnEnable()
        {
            Tools.Tick.Register(TickUpdate, true);
            InitilizeLerp();
        }

        private void OnDisable()
        {
            Tools.Tick.Register(TickUpdate, false);
        }

        private void TickUpdate()
        {
            if (_wait > 0)
            {
                _wait--;
                return;
            }

            // Ticks per pass: a duration of 1 with a frame duration of 0.02 gives 50, so percent
            // steps 0, 0.02 … 1 and the end point itself is reached before restarting.
            var frame = Mathf.FloorToInt(_duration / Tools.Tick.FrameDuration);

            var percent = (float)_count / (float)frame;

            _container.transform.position = Vector3.Lerp(_fromPosition, _toPosition, percent);

            if (percent >= 1f)
            {
                _count = 0;
                InitilizeLerp();
            }
            else
            {
                _count = _count + 1;
            }
        }

        public void SetLerpPosition(Transform from, Transform to)
        {
            _from = from;
            _to = to;
        }

        public void SetContainer(Transform container)
        {
            _container = container;
        }

        private void InitilizeLerp()
        {
            // Integer Random.Range excludes the maximum, so a range of 2 to 5 gives 2, 3 or 4 idle
            // ticks.
            _wait = Random.Range(_waitMin, _waitMax);

            if (_randomArea)
            {
                // Half the band width, so each offset falls between -width/2 and width/2 along the
                // axis perpendicular to both the path and the world forward axis.
                var min = _width / 2f;

                _fromPosition = _from.position + Vector3.Cross(_normal, Vector3.forward) * Random.Range(-min, min);
                // Start and end get independent offsets, so a pass can run at a slant across the
                // band.
                _toPosition = _to.position + Vector3.Cross(-_normal, Vector3.forward) * Random.Range(-min, min);
            }
            else
            {
                _fromPosition = _from.position;
                _toPosition = _to.position;
            }
        }
    }
}
