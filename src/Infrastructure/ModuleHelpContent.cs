using System;
using System.Collections.Generic;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Help topics of the optional-modules hub, added to the help list after the main topics. Texts
    /// are Ukrainian and are translated with the rest of the list. Each module's own topic lives in
    /// HelpContentService; ModuleHelp maps a module key to it.
    /// </summary>
    public static class ModuleHelpContent
    {
        public static IEnumerable<HelpTopic> GetTopics()
        {
            yield return new HelpTopic
            {
                Id = "module-overview",
                Category = "Модулі",
                Title = "Огляд модулів",
                Summary = "Що є у розділі «Модулі» та як відкрити довідку окремого модуля.",
                Audience = "Головний Адмін · Адміністратор",
                Keywords = "модулі огляд довідка замовлення автопоповнення переміщення акції цінники партії аналітика директор",
                Sections = new[]
                {
                    new HelpSection
                    {
                        Title = "Які модулі є",
                        Items = new[]
                        {
                            "Замовлення постачальникам і автопоповнення готують закупівлі за залишками та продажами.",
                            "Переміщення між складами передають товар між точками без зміни собівартості.",
                            "Акції та лояльність, цінники, партії й терміни придатності, розширена аналітика та кабінет директора доповнюють звичайну роботу магазину."
                        }
                    },
                    new HelpSection
                    {
                        Title = "Як працювати",
                        Items = new[]
                        {
                            "Вкладка модуля з’являється лише тоді, коли модуль увімкнено в «Налаштування → Модулі» і користувач має потрібне право.",
                            "Кнопка «Довідка» на вкладці відкриває докладну довідку саме цього модуля."
                        }
                    }
                },
                Important = new[] { "Вимкнення модуля не видаляє вже створені документи." }
            };
        }
    }
}
