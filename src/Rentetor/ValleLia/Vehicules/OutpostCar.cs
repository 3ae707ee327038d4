/*
 * Runs the car's play sequence: every active outpost character teleports out in parallel, and only
 * once all of them have finished are their sheets sorted into a driver and passengers. Then the
 * driver, up to two passengers and the car play the "Teleport_In" key together, followed by
 * "Car_Start", and each stage waits for all four routines. Pooled lists hold the routines and
 * passengers only for the length of the sequence. Animations are optionally cleared at the end.
 */
using Rentetor.Helpers.Coroutines;
using Rentetor.ValleLia.Characters;
using Rentetor.ValleLia.PlayerRun.Outpost;
using Rentetor.Tools;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Rentetor.ValleLia.Vehicules
{
    public class OutpostCar : Car
    {
        [System.Serializable]
        private class OutpostCharacterLayer
        {
            public OutpostCharacter character;
        }

        [SerializeField] private List<OutpostCharacterLayer> _characterLayers = default;
        [SerializeField] private bool _cleanAllAnimationAfterPlay = default;

        protected override IEnumerator OnPlay()
        {
            using (PoolableList<WaitForRentetorCoroutine>.Pool(out var inTeleportRoutines))
            using (PoolableList<CharacterSheet>.Pool(out var passengers))
            {
                foreach (var layer in _characterLayers)
                {
                    var character = layer.character;

                    // Inactive characters are skipped, so they neither teleport out nor join the
                    // passenger list.
                    if (character.IsActive)
                    {
                        CoroutineHelper.StartAndAddRoutine(PlayCharacterTeleportOut(character), inTeleportRoutines);
                        passengers.Add(character.CharacterSheet);
                    }
                }
                yield return CoroutineHelper.WaitForRoutines(inTeleportRoutines);
                inTeleportRoutines.Clear();

                // Chooses the driver from the collected sheets; slots 0 and 1 of the passenger
                // list afterwards fill the two passenger seats.
                SortingPassengers(passengers, out CharacterSheet driver);

                yield return PlayAnimationKey("Teleport_In", driver, passengers);
                yield return PlayAnimationKey("Car_Start", driver, passengers);

                if (_cleanAllAnimationAfterPlay)
                {
                    ClearAll();
                }
                driver = null;
            }
        }

        private IEnumerator PlayCharacterTeleportOut(OutpostCharacter character)
        {
            return character.PlayTpOut();
        }

        private IEnumerator PlayAnimationKey(string key, CharacterSheet driver, List<CharacterSheet> passengers)
        {
            using (PoolableList<WaitForRentetorCoroutine>.Pool(out var routines))
            {
                // All four roles start at once and the stage ends when the slowest finishes; a
                // third or later passenger gets no slot.
                CoroutineHelper.StartAndAddRoutine(PlayPassenger("Driver", key, driver), routines);
                CoroutineHelper.StartAndAddRoutine(PlayPassenger("First_Passenger", key, ListExtensions.SafeGet(passengers, 0)), routines);
                CoroutineHelper.StartAndAddRoutine(PlayPassenger("Second_Passenger", key, ListExtensions.SafeGet(passengers, 1)), routines);
                CoroutineHelper.StartAndAddRoutine(PlayCar(key), routines);

                yield return CoroutineHelper.WaitForRoutines(routines);
            }
        }
    }
}
