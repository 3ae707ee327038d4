namespace OutPOSt.Infrastructure.RemotePurchases;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OutPOSt.Data;
using OutPOSt.Infrastructure.ReserveCash;
using OutPOSt.Models;

/// <summary>
/// Switches remote purchases on or off. Each switch opens a new epoch chained to the previous one
/// and queues it as a configure transition, which the coordinator delivers before any poll.
/// </summary>
public static class RemotePurchaseConfiguration
{
    /// <summary>
    /// Remote purchases share the shop's cloud connection with the reserve cash desk.
    /// </summary>
    public static string ConnectionPath => Path.Combine(AppPaths.DataDirectory, "ReserveCash", "connection.json");

    /// <summary>
    /// Saves the switch and the list of staff allowed to send purchases remotely. Only an active
    /// super admin may do it, and enabling needs the purchase-orders module and a cloud connection
    /// of this very shop.
    /// </summary>
    public static void Save(User actor, bool enabled, IEnumerable<long>? allowedUserIds)
    {
        // The actor is read again, so a stale or demoted session object grants nothing.
        User? live = new UserRepository().GetById(actor == null ? 0 : actor.Id);
        RemotePurchaseFiles.DemandSettings(live);
        var allowed = (allowedUserIds ?? Enumerable.Empty<long>()).Distinct().ToList();
        if (allowed.Count > 500) throw new InvalidOperationException("Забагато працівників у списку доступу.");
        var users = new UserRepository();
        foreach (long id in allowed)
        {
            User? user = users.GetById(id);
            if (user == null || !user.IsActive) throw new InvalidOperationException("Працівника #" + id + " вимкнено або не знайдено.");
        }
        if (enabled && !new ModuleSettingsService().Load().PurchaseOrders) throw new InvalidOperationException("Увімкніть модуль замовлень постачальникам.");
        string store = ReserveCatalogSource.StoreId(AppPaths.DatabasePath);
        if (enabled && (ReserveSettingsStore.Load(ConnectionPath) ?? throw new InvalidOperationException("Увійдіть в акаунт у «Налаштування → Ліцензія».")).StoreId != store)
            throw new InvalidOperationException("Підключення належить іншому магазину.");
        RemotePurchaseFiles.UpdateSettings(s =>
        {
            // Changing only the staff list keeps the epoch; switching opens a new one.
            if (s.Enabled != enabled || (enabled && s.OwnerUserId != live!.Id)) Transition(s, store, live!.Id, enabled);
            s.AllowedUserIds = allowed;
        });
        RemotePurchaseCoordinator.Shared.Start();
    }

    /// <summary>
    /// Queues a disable under the existing store and owner once the purchase-orders module has been
    /// turned off; does nothing while remote purchases are already off.
    /// </summary>
    public static void ModuleDisabled()
    {
        RemotePurchaseFiles.UpdateSettings(s => { if (s.Enabled) Transition(s, s.StoreId, s.OwnerUserId, false); });
    }

    static void Transition(RemotePurchaseSettings s, string? store, long owner, bool enabled)
    {
        if (s.StoreId != null && s.StoreId != store) throw new InvalidDataException("Підключення належить іншій базі.");
        // The cap matches the 100 transitions that Settings() accepts.
        if (s.Configurations.Count >= 100) throw new InvalidOperationException("Спочатку передайте попередні зміни підключення.");
        s.PreviousEpoch = s.Epoch;
        s.Epoch = Guid.NewGuid().ToString();
        s.SourceId = s.SourceId ?? Guid.NewGuid().ToString();
        s.StoreId = store;
        s.OwnerUserId = owner;
        s.Enabled = enabled;
        s.PendingConfiguration = true;
        s.Configurations.Add(new RemotePurchaseTransition { Epoch = s.Epoch, PreviousEpoch = s.PreviousEpoch, Enabled = enabled, OwnerUserId = owner });
    }
}
