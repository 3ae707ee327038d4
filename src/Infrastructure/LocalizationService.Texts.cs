/*
 * Holds the translation data of LocalizationService: a flat array of Ukrainian-key, English and
 * Russian triples, and the two dictionaries built from it when the type is initialised. Table
 * walks the array three strings at a time and maps each key to the string in the requested column.
 * Translate, in the other part of the class, picks EnglishTexts or RussianTexts by the current
 * language, tries an exact match, then a match on the trimmed text. Ukrainian has no dictionary,
 * so its keys come back unchanged. A new text is one more triple whose key is exactly the
 * Ukrainian string passed to T, spaces and punctuation included.
 */
using System;
using System.Collections.Generic;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// English and Russian texts of the OutPOSt Lite screens, keyed by the Ukrainian text. A text
    /// missing here is shown in Ukrainian.
    /// </summary>
    public static partial class LocalizationService
    {
        /// <summary>
        /// Builds a fresh dictionary for one language column of Texts. Column 0 gives English and
        /// column 1 gives Russian; these are the only two calls in the shown code. Column 0 feeds
        /// EnglishTexts and column 1 feeds RussianTexts. Both tables are built regardless of which
        /// language Initialize later selects, so switching the language only changes which table
        /// Translate reads. Neither does it change what the tables hold.
        /// </summary>
        private static Dictionary<string, string> Table(int column)
        {
            // Ordinal comparison matches keys character by character: it is case-sensitive and
            // uses no culture rules. For example, "Код" and "код" would be different keys. Text
            // handed to T must therefore equal the key exactly, or match it after Trim in the
            // fallback that Translate uses. Russian entries that repeat the key, such as "Код" or
            // "шт", are ordinary values and need no special handling.
            var table = new Dictionary<string, string>(StringComparer.Ordinal);
            // The key sits at i and the translation at i + 1 + column. For the first triple (i =
            // 0), column 0 reads Texts[1], "Home", and column 1 reads Texts[2]; the next key is at
            // i = 3. The loop condition stops before a trailing group of fewer than three strings.
            // Because the strings are read by position, every entry must have exactly three, or
            // each later key would pair with the wrong text. The indexer assignment does not throw
            // on a repeated key: the later triple's translation replaces the earlier one.
            for (int i = 0; i + 2 < Texts.Length; i += 3) table[Texts[i]] = Texts[i + 1 + column];
            // After this return, no shown code writes to either table. T reads them without taking
            // Gate, which guards only the language code and the culture. When a key is missing,
            // Translate does one more lookup on the text without its outer whitespace and puts
            // that whitespace back. For example, " Ціна " has no exact key, but "Ціна" does, so
            // English gives " Price ". Text found by neither lookup is returned in Ukrainian.
            return table;
        }

        // Ukrainian key, English, Russian.
        private static readonly string[] Texts =
        {
            "Головна", "Home", "Главная",
            "Продаж", "Sale", "Продажа",
            "Продажі", "Sales", "Продажи",
            "Закупівлі", "Purchases", "Закупки",
            "Товари", "Products", "Товары",
            "Налаштування", "Settings", "Настройки",
            "Підсумки продажів", "Sales summary", "Итоги продаж",
            "Від", "From", "С",
            "До", "To", "По",
            "Сьогодні", "Today", "Сегодня",
            "Застосувати", "Apply", "Применить",
            "Сума продажів", "Sales total", "Сумма продаж",
            "Кількість продажів", "Number of sales", "Количество продаж",
            "Готівкові оплати", "Cash payments", "Оплаты наличными",
            "Оплати карткою", "Card payments", "Оплаты картой",
            "Повернення за період:", "Returns in the period:", "Возвраты за период:",
            "Продажі мінус повернення:", "Sales minus returns:", "Продажи минус возвраты:",
            "Готівка в касі зараз", "Cash in the drawer now", "Наличные в кассе сейчас",
            "Внести гроші", "Deposit cash", "Внести деньги",
            "Вилучити гроші", "Withdraw cash", "Изъять деньги",
            "Внесення та вилучення змінюють лише готівку в касі й не включаються до суми продажів.", "Deposits and withdrawals change only the cash in the drawer and are not counted in sales.", "Внесения и изъятия меняют только наличные в кассе и не входят в сумму продаж.",
            "Введіть додатну суму з точністю до копійок.", "Enter a positive amount with at most two decimals.", "Введите положительную сумму с точностью до копеек.",
            "Сума", "Amount", "Сумма",
            "Причина *", "Reason *", "Причина *",
            "Підтвердити", "Confirm", "Подтвердить",
            "Дата «Від» має бути не пізніше дати «До».", "The “From” date must not be later than the “To” date.", "Дата «С» должна быть не позже даты «По».",
            "Оберіть обидві дати.", "Choose both dates.", "Выберите обе даты.",
            "Як працювати", "How to work", "Как работать",
            "У закупівлях створіть постачальника та сесію, додайте товари й проведіть прихід. У продажу знайдіть товар або відскануйте штрихкод, виберіть оплату та завершіть продаж. Історія продажів містить проведені записи та повернення.", "In Purchases create a supplier and a session, add products and post the receipt. In Sale find a product or scan its barcode, choose the payment and complete the sale. The sales history holds posted sales and returns.", "В закупках создайте поставщика и сессию, добавьте товары и проведите приход. В продаже найдите товар или отсканируйте штрихкод, выберите оплату и завершите продажу. История продаж содержит проведённые записи и возвраты.",
            "Повна версія програми", "Full version of the program", "Полная версия программы",
            "Повна версія відкриває розширений складський облік, інвентаризації та списання, звіти й аналітику, роботу з персоналом, друк документів і цінників, підключення фіскального обладнання, кабінет директора, резервну касу та віддалені закупівлі.", "The full version adds extended stock keeping, stocktaking and write-offs, reports and analytics, staff management, printing of documents and price tags, fiscal devices, the director cabinet, the reserve cash desk and remote purchases.", "Полная версия открывает расширенный складской учёт, инвентаризации и списания, отчёты и аналитику, работу с персоналом, печать документов и ценников, подключение фискального оборудования, кабинет директора, резервную кассу и удалённые закупки.",
            "Дізнатися більше на pos-vendor.example", "Learn more at pos-vendor.example", "Узнать больше на pos-vendor.example",
            "Закупівлі та продаж. Один склад і один користувач. Друк та онлайн-модулі недоступні.", "Purchases and sales. One warehouse and one user. Printing and online modules are not available.", "Закупки и продажи. Один склад и один пользователь. Печать и онлайн-модули недоступны.",
            "OutPOSt — програма для обліку та керування магазином. Автор: Олег Коваль.", "OutPOSt is a program for running a shop and keeping its records. Author: Oleh Koval.", "OutPOSt — программа для учёта и управления магазином. Автор: Олег Коваль.",
            "Безкоштовна безстрокова версія.", "Free perpetual version.", "Бесплатная бессрочная версия.",
            "Друк у OutPOSt Lite недоступний.", "Printing is not available in OutPOSt Lite.", "Печать в OutPOSt Lite недоступна.",
            "Ця можливість доступна у повній версії OutPOSt.", "This feature is available in the full version of OutPOSt.", "Эта возможность доступна в полной версии OutPOSt.",
            "PIN-код", "PIN", "PIN-код",
            "Вхід за PIN-кодом", "PIN sign-in", "Вход по PIN-коду",
            "Введіть PIN-код", "Enter the PIN", "Введите PIN-код",
            "Для відкриття OutPOSt Lite потрібен ваш PIN-код.", "Your PIN is needed to open OutPOSt Lite.", "Для открытия OutPOSt Lite нужен ваш PIN-код.",
            "Увійти", "Sign in", "Войти",
            "Захистіть вхід у програму", "Protect access to the program", "Защитите вход в программу",
            "Можна створити PIN зараз або зробити це пізніше в налаштуваннях.", "You can create a PIN now or later in the settings.", "Можно создать PIN сейчас или позже в настройках.",
            "Новий PIN-код", "New PIN", "Новый PIN-код",
            "Повторіть PIN-код", "Repeat the PIN", "Повторите PIN-код",
            "Поточний PIN-код", "Current PIN", "Текущий PIN-код",
            "Поки без PIN-коду", "No PIN for now", "Пока без PIN-кода",
            "Вимкнути PIN-код", "Turn off the PIN", "Отключить PIN-код",
            "Налаштування PIN-коду", "PIN settings", "Настройка PIN-кода",
            "Налаштувати PIN-код", "Set up the PIN", "Настроить PIN-код",
            "Для зміни або вимкнення захисту введіть поточний PIN-код.", "Enter the current PIN to change or turn off the protection.", "Для изменения или отключения защиты введите текущий PIN-код.",
            "PIN-код захищає вхід у локальну програму. Його можна змінити або вимкнути.", "The PIN protects access to the local program. It can be changed or turned off.", "PIN-код защищает вход в локальную программу. Его можно изменить или отключить.",
            "PIN має містити від 4 до 12 цифр.", "The PIN must have 4 to 12 digits.", "PIN должен содержать от 4 до 12 цифр.",
            "PIN-коди не співпадають.", "The PINs do not match.", "PIN-коды не совпадают.",
            "Невірний PIN-код. Після 5 помилок вхід блокується на 30 секунд.", "Wrong PIN. After 5 mistakes sign-in is blocked for 30 seconds.", "Неверный PIN-код. После 5 ошибок вход блокируется на 30 секунд.",
            "Невірний PIN-код. Повторіть спробу пізніше, якщо вхід тимчасово заблокований.", "Wrong PIN. Try again later if sign-in is blocked for a while.", "Неверный PIN-код. Повторите попытку позже, если вход временно заблокирован.",
            "Не вдалося прочитати налаштування PIN-коду.", "The PIN settings could not be read.", "Не удалось прочитать настройки PIN-кода.",
            "Мова та валюта", "Language and currency", "Язык и валюта",
            "Зміна валюти не перераховує збережені суми. Мову й валюту буде застосовано після перезапуску.", "Changing the currency does not convert stored amounts. Language and currency apply after a restart.", "Смена валюты не пересчитывает сохранённые суммы. Язык и валюта применятся после перезапуска.",
            "Зберегти налаштування", "Save settings", "Сохранить настройки",
            "Налаштування збережено. Перезапустіть OutPOSt Lite.", "Settings saved. Restart OutPOSt Lite.", "Настройки сохранены. Перезапустите OutPOSt Lite.",
            "Не вдалося зберегти мову. Спробуйте ще раз.", "The language could not be saved. Please try again.", "Не удалось сохранить язык. Попробуйте ещё раз.",
            "Резервні копії", "Backups", "Резервные копии",
            "Копії створюються локально. Відновлення замінює базу Lite та закриває програму.", "Copies are made locally. A restore replaces the Lite database and closes the program.", "Копии создаются локально. Восстановление заменяет базу Lite и закрывает программу.",
            "Створити резервну копію", "Create a backup", "Создать резервную копию",
            "Відновити резервну копію", "Restore a backup", "Восстановить резервную копию",
            "Копію збережено:", "Backup saved:", "Копия сохранена:",
            "Відновити копію? Поточну базу Lite буде замінено, а програму закрито. Страховочна копія збережеться.", "Restore the backup? The current Lite database will be replaced and the program closed. A safety copy is kept.", "Восстановить копию? Текущая база Lite будет заменена, а программа закрыта. Страховочная копия сохранится.",
            "Копію відновлено. Запустіть OutPOSt Lite знову.", "Backup restored. Start OutPOSt Lite again.", "Копия восстановлена. Запустите OutPOSt Lite снова.",
            "Папка даних:", "Data folder:", "Папка данных:",
            "Експортувати товари в Excel", "Export products to Excel", "Экспортировать товары в Excel",
            "Імпортувати товари з Excel", "Import products from Excel", "Импортировать товары из Excel",
            "Імпортувати товари? Перед змінами буде створено резервну копію.", "Import the products? A backup is made before any change.", "Импортировать товары? Перед изменениями будет создана резервная копия.",
            "Експорт завершено.", "Export completed.", "Экспорт завершён.",
            "Імпорт завершено.", "Import completed.", "Импорт завершён.",
            "Каталог товарів", "Product catalogue", "Каталог товаров",
            "Новий товар", "New product", "Новый товар",
            "Нова послуга", "New service", "Новая услуга",
            "Редагувати", "Edit", "Редактировать",
            "Приховати / відновити", "Hide / restore", "Скрыть / восстановить",
            "Показати приховані", "Show hidden", "Показать скрытые",
            "Назва, код, SKU або штрихкод", "Name, code, SKU or barcode", "Название, код, SKU или штрихкод",
            "Знайдено:", "Found:", "Найдено:",
            "Код", "Code", "Код",
            "Назва", "Name", "Название",
            "Тип", "Type", "Тип",
            "Ціна", "Price", "Цена",
            "Залишок", "Stock", "Остаток",
            "Од.", "Unit", "Ед.",
            "Послуги", "Services", "Услуги",
            "Зберегти", "Save", "Сохранить",
            "шт", "pcs", "шт",
            "посл.", "serv.", "усл.",
            "грн", "UAH", "грн",
            "F2 готівка · F3 картка · F4 комб. · F6 отримано · F7 пошук", "F2 cash · F3 card · F4 mixed · F6 received · F7 search", "F2 наличные · F3 карта · F4 комб. · F6 получено · F7 поиск",
            "Відкрита", "Open", "Открыта",
            "Закрита", "Closed", "Закрыта",
            "Активний", "Active", "Активный",
            "Вимкнений", "Disabled", "Отключён",
            "Головний Адмін", "Main administrator", "Главный админ",
            "Недостатньо прав для дії: ", "Not enough rights for: ", "Недостаточно прав для действия: "
        };

        // Declared after Texts: static fields are initialised in the order written.
        private static readonly Dictionary<string, string> EnglishTexts = Table(0);
        /// <summary>
        /// Column 1 takes the third string of each triple, for example "Главная" from the first
        /// entry. Translate chooses this table when Normalize has reduced the language code to the
        /// Russian code. Normalize accepts a bare code and, after lower-casing, any code starting
        /// with that prefix and a hyphen. Like EnglishTexts, this table is filled once and then
        /// only read.
        /// </summary>
        private static readonly Dictionary<string, string> RussianTexts = Table(1);
    }
}
