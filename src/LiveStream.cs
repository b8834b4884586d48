/*
 * Runs a simulated livestream over gameplay: a drifting viewer count, a short scrolling chat,
 * rising emoji and donation banners that react to what the player does. Start resets every session
 * field, and Tick runs each frame to spot the player's kills and death, move the viewer count,
 * pick ordinary chat lines and release scheduled ones. Draw renders the overlay from the same
 * static state. Reaction methods such as OnKill, OnDeath, OnStreak and ChatEvent mostly schedule
 * messages through Queue with delays rather than posting them, so a burst unfolds over a few
 * seconds. Line and UserName build varied text and names, remembering recent picks to avoid
 * immediate repeats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Native;
using GTA.Math;
using StreetsOfLS.Core;
using StreetsOfLS.Gangs;
using StreetsOfLS.Ui;
using Control = GTA.Control;

namespace StreetsOfLS
{
    /// <summary>
    /// All state is static, so there is at most one stream at a time, and Start must run before
    /// Tick or Draw show anything.
    /// </summary>
    public static class LiveStream
    {
        /// <summary>
        /// One shared generator drives every random choice here: timings, lines, names, amounts and
        /// typos.
        /// </summary>
        static readonly Random rnd = new Random();
        /// <summary>
        /// Tick treats any selected weapon other than this hash as the gun being out.
        /// </summary>
        static readonly int Unarmed = unchecked((int)0xA2719263); // WEAPON_UNARMED
        /// <summary>
        /// Set by Start and cleared by Stop; Tick and Draw return at once while it is false.
        /// </summary>
        static bool live;
        /// <summary>
        /// Times are in Ui.Ui.Time seconds. viewers is fractional so the easing in Tick can move it
        /// smoothly; peak is the highest value reached this session and feeds the closing toast.
        /// </summary>
        static float startedAt, endsAt, viewers, peak;
        /// <summary>
        /// Kept within 0..1: OnKill adds 0.35 capped at 1, death and streaks set it to 1, and Tick
        /// bleeds 0.08 per second, so a full value fades in about 12.5 seconds.
        /// </summary>
        static float hype;                    // recent big kills pump the chat
        /// <summary>
        /// A chat entry. Post fills in a null User and a zero-alpha Color; At is the posting time
        /// that drives the fade in Draw; Deleted swaps the text for a placeholder.
        /// </summary>
        class Msg { public string User, Text, Emo, Badge; public Col Color; public float At; public bool Deleted; }
        /// <summary>
        /// Visible chat, oldest first, capped at nine entries by Post.
        /// </summary>
        static readonly List<Msg> chat = new List<Msg>();
        /// <summary>
        /// Messages waiting to appear, each paired with the absolute time it becomes due; Tick
        /// posts and removes each one once that time passes.
        /// </summary>
        static readonly List<(float At, Msg)> queued = new List<(float, Msg)>();
        /// <summary>
        /// Each is an absolute time. lastBanner holds the BannerUntil value already reacted to, so
        /// one gang banner triggers OnStreak only once.
        /// </summary>
        static float nextChat, nextHeart, nextScan, nextPrune, lastBanner, nextEvent;
        /// <summary>
        /// killCrowd is extra audience earned by kills and only grows within a session; lastKillAt
        /// keeps the chat "hot" for 90 seconds; diedAt is zero while the player is alive and the
        /// death time afterwards.
        /// </summary>
        static float killCrowd, lastKillAt, diedAt;
        /// <summary>
        /// Whether the player held a weapon last frame, so suspense fires only on the
        /// unarmed-to-armed edge.
        /// </summary>
        static bool wasArmed;
        /// <summary>
        /// Seconds the stream stays up after the player dies, filled with mourning lines, before
        /// Stop runs.
        /// </summary>
        const float AfterDeath = 10;
        /// <summary>
        /// earned sums donation dollars and kills counts credited kills; both appear in the summary
        /// toast.
        /// </summary>
        static int earned, kills;
        /// <summary>
        /// The donation banner on screen, or null; Tick clears it five seconds after it appears.
        /// </summary>
        static Dono dono;
        /// <summary>
        /// Taken from the gang war each tick; the null-conditional reads below fall back to
        /// defaults while it is still null.
        /// </summary>
        static Settings S;
        /// <summary>
        /// Handles of peds already seen dead, so one corpse is examined only once; pruned when the
        /// entity no longer exists.
        /// </summary>
        static readonly HashSet<int> seenDead = new HashSet<int>();
        /// <summary>
        /// A floating emoji. X and Y are the spawn point, Born and Life give its progress, and
        /// Phase offsets its sideways sway.
        /// </summary>
        class Heart { public float X, Y, Born, Life, Size, Phase; public string Emo; }
        /// <summary>
        /// Capped at 60 by SpawnHeart and cleared of expired entries each tick.
        /// </summary>
        static readonly List<Heart> hearts = new List<Heart>();
        /// <summary>
        /// At is set when the banner leaves the queue for the screen, not when the donation was
        /// rolled.
        /// </summary>
        class Dono { public string User, Text; public int Amount; public float At; }
        /// <summary>
        /// Donations wait here so each gets its own five-second banner in turn.
        /// </summary>
        static readonly Queue<Dono> donos = new Queue<Dono>();
        /// <summary>
        /// Name colours for chatters who were not given one.
        /// </summary>
        static readonly Col[] Palette = {
            new Col(255, 80, 80), new Col(255, 160, 60), new Col(255, 220, 70), new Col(120, 220, 90),
            new Col(70, 200, 160), new Col(80, 180, 255), new Col(140, 130, 255), new Col(200, 110, 255),
            new Col(255, 110, 200), new Col(160, 230, 255) };

        // Generated names.
        static readonly string[] NickA = { "night", "pixel", "drift", "ghost", "neon", "vinewood", "sandy", "grove",
            "lucky", "cyber", "mango", "frosty", "turbo", "silent", "chill", "retro", "cosmic", "ocean", "midnight",
            "blaze", "lazy", "happy", "wild", "salty", "foxy", "big", "lil", "mr", "its", "real", "sleepy", "spicy",
            "crispy", "rusty", "golden", "velvet", "tiny", "mega", "crazy", "quiet" };
        /// <summary>
        /// Second half of a generated nickname; UserName joins it with NickA either as "a_b" or in
        /// capitalised camel form.
        /// </summary>
        static readonly string[] NickB = { "wolf", "fox", "rider", "king", "queen", "sniper", "panda", "tiger", "owl",
            "cat", "boi", "hunter", "dude", "shark", "raven", "bear", "ninja", "viking", "gecko", "bandit", "racer",
            "drifter", "potato", "noodle", "moth", "goose", "kiwi", "taco", "pickle", "falcon", "otter", "bagel",
            "lynx", "comet", "toast" };
        /// <summary>
        /// Optional suffix; the three empty entries make a bare name the most likely pick.
        /// </summary>
        static readonly string[] NickC = { "", "", "", "_", "77", "2009", "_ttv", "xx", "99", "_gg", "1337", "_yt",
            "0", "13", "_live", "_irl", "777", "_v2", "_x", "42", "2k", "_fr" };
        /// <summary>
        /// Native-language names, used for about a third of chatters when the game language is
        /// Russian.
        /// </summary>
        static readonly string[] NickRu = { "Санёк", "Димон", "Котейка", "Лиса_в_кедах", "Пельмень", "Бобр_Добр",
            "Тёма", "Виталя", "Ангелина", "Настюша", "Кузя", "Дед_Инсайд", "Морковка", "Бублик", "Гоша",
            "Шаурма_Лорд", "Маринка", "Ёжик", "Ванёк", "Серёга", "Колян", "Мандаринка", "Тапок", "Кефир",
            "Батон", "Сырник", "Жека", "Ленусик", "Борщ", "Кактус" };

        // Reactions and memes the chat uses.
        static readonly string[] Mood = { "fire", "skull", "joy", "rofl", "eyes", "hundred", "goat", "heart",
            "sparkles", "cool", "mindblown", "clap", "salute", "zap", "crown", "cold", "cry", "wow", "boom", "muscle" };
        /// <summary>
        /// Optional prefixes; each ends with a space so it joins straight onto the line.
        /// </summary>
        static readonly (string[] En, string[] Ru) Tags = (
            new[] { "chat ", "bro ", "yo ", "ok ", "lol ", "nah ", "wait " },
            new[] { "чат ", "бро ", "йоу ", "ну ", "ахах ", "не ну ", "стоп " });
        /// <summary>
        /// Optional suffixes; each starts with a space.
        /// </summary>
        static readonly (string[] En, string[] Ru) Tails = (
            new[] { " lol", " fr", " ngl", " tbh", " xd", " lmao", " no cap" },
            new[] { " ахах", " реально", " кста", " имхо", " хд", " лол", " отвечаю" });

        // Each: EN, RU, emoji.
        static readonly (string, string, string)[] Crave = {
            ("when's the next one?", "когда следующий?", "eyes"),
            ("we came for blood", "мы пришли за жестью", "skull"),
            ("chat is getting bored", "чат скучает", "sweat"),
            ("find someone already", "найди уже кого-нибудь", "eyes"),
            ("don't be soft today", "ты чего такой добрый сегодня", "cold"),
            ("do something", "давай уже", "zap"),
            ("we didn't come for a walk", "мы не на прогулку пришли", "skull"),
            ("boring... give us more", "скучно, дай жести", "sweat"),
            ("no mercy today?", "сегодня без пощады?", "cold"),
            ("dono for the next one", "донат за следующего", "money"),
            ("that guy over there", "вон тот, справа", "eyes"),
            ("pick someone, anyone", "выбери любого", "target"),
            ("chat wants action", "чат хочет движа", "fire"),
            ("i paid for violence", "я плачу за жесть", "money"),
            ("go go go", "погнали", "rocket"),
            ("stop walking, start hunting", "хватит гулять, начинай охоту", "target"),
            ("someone's gonna regret walking here", "кто-то пожалеет, что гулял тут", "skull"),
            ("someone is gonna get it", "сейчас кому-то прилетит", "eyes"),
            ("i smell action", "чую движуху", "eyes"),
        };
        /// <summary>
        /// Greetings and small talk for calm moments. The third value names an icon drawn as "emo_"
        /// plus that key; null means no icon.
        /// </summary>
        static readonly (string, string, string)[] Idle = {
            ("hi chat", "всем привет", "wave"),
            ("yo", "здарова", "wave"),
            ("first time here", "первый раз тут", "eyes"),
            ("hey hey", "приветики", "wave"),
            ("hello from Texas", "привет из Казани", "wave"),
            ("watching from London", "смотрю из Питера", "tv"),
            ("greetings from Ohio", "привет с Новосиба", "wave"),
            ("hi from Toronto", "привет из Минска", "wave"),
            ("Florida in the chat", "Екб на связи", "wave"),
            ("Sydney says hi", "Алматы на месте", "wave"),
            ("W stream", "кайф стрим", "fire"),
            ("the vibe is immaculate", "вайб топ", "sparkles"),
            ("just got here, what did i miss", "только зашёл, что было?", "popcorn"),
            ("lurking", "просто смотрю", "eyes"),
            ("lock in", "собрался", "muscle"),
            ("we chilling", "чилим", "cool"),
            ("following rn", "подписался", "heart"),
            ("love the stream", "обожаю стрим", "pinkheart"),
            ("streamer is goated", "стример легенда", "goat"),
            ("he's cooking", "он готовит", "fire"),
            ("aura +1000", "аура +1000", "sparkles"),
            ("let him cook", "дайте ему поготовить", "fire"),
            ("calm before the storm", "затишье перед бурей", "eyes"),
            ("los santos at night hits different", "ночной лос-сантос это база", "star"),
            ("nice car", "тачка огонь", "car"),
            ("drive safe lol", "аккуратнее на дороге", "sweat"),
            ("hydrate streamer", "стример, попей водички", "pray"),
            ("gm", "доброе утро", "smile"),
            ("gn chat", "всем спокойной ночи", "wave"),
            ("this is my comfort stream", "мой любимый стрим", "heart"),
            ("mods are sleeping", "модеры спят", "eyes"),
            ("clip that", "клипните это", "camera"),
            ("no way", "да ладно", "wow"),
            ("chat be nice", "чат, без токсика", "handshake"),
            ("who else watching at 3am", "кто ещё смотрит в 3 ночи", "eyes"),
            ("100% real footage", "кадры 100% реальные", "tv"),
            ("rate the fit", "оцените прикид", "cool"),
            ("big fan", "большой фанат", "star"),
            ("we're so back", "мы вернулись", "rocket"),
            ("main character energy", "энергия главного героя", "crown"),
            ("brain on max", "мозг на максимум", "brain"),
            ("o7", "о7", "salute"),
            ("respect", "уважение", "salute"),
            ("sheesh", "шиииш", "cold"),
            ("that's so tuff", "это жёстко", "cold"),
            ("how long you been streaming?", "давно стримишь?", "eyes"),
            ("what's the plan today", "какой план на сегодня?", "brain"),
            ("my mom is watching too", "мама тоже смотрит", "heart"),
            ("skipping homework for this", "забил на домашку ради этого", "sweat"),
            ("on my lunch break watching", "смотрю в обед", "popcorn"),
            ("streamer pls say hi", "стример, передай привет", "pray"),
            ("bro walks like a boss", "походка босса", "cool"),
            ("can't stop watching", "не могу оторваться", "eyes"),
            ("shoutout to the mods", "респект модерам", "salute"),
            ("this is so chill", "так уютно тут", "smile"),
            ("lowkey addicted", "кажется, я подсел", "sweat"),
            ("hi from my phone", "смотрю с телефона", "wave"),
            ("tell me you're not scared", "скажи, что не страшно", "sweat"),
            ("the hood is calm today", "в районе тихо сегодня", "eyes"),
            ("bro is on patrol", "брат на патруле", "cool"),
            ("damn this is good", "чёрт, как же хорошо", "fire"),
            ("holy sh*t the details", "ох*еть детализация", "mindblown"),
            ("this sh*t is wild", "это пи*дец как круто", "skull"),
            ("ain't no way bro", "да не может быть", "wow"),
            ("real ones are here early", "настоящие пришли заранее", "salute"),
            ("sub goal when?", "когда цель по донатам?", "money"),
            ("brb snacks", "отойду за чипсами", "popcorn"),
            ("back, what happened", "вернулся, что было?", "eyes"),
            ("who's the guy in the hoodie", "кто этот в худи?", "eyes"),
            ("chat, he's locked in", "чат, он собран", "muscle"),
        };
        /// <summary>
        /// Cheers after a kill; OnKill uses these unless the roll falls under its gore chance.
        /// </summary>
        static readonly (string, string, string)[] Hype = {
            ("MORE", "ЕЩЁ", "fire"),
            ("again", "ещё раз", "boom"),
            ("don't stop", "не останавливайся", "zap"),
            ("NEXT", "СЛЕДУЮЩЕГО", "skull"),
            ("harder", "жёстче", "cold"),
            ("that's what we pay for", "вот за это донатим", "money"),
            ("more, more, more", "ещё, ещё, ещё", "fire"),
            ("who's next", "кто следующий", "eyes"),
            ("now that's a show", "вот это шоу", "popcorn"),
            ("finally some action", "наконец-то движ", "zap"),
            ("he didn't even see it coming", "он даже не понял", "skull"),
            ("brutal", "жестоко", "cold"),
            ("chat wants another", "чат хочет ещё", "fire"),
            ("MLG", "MLG", "target"),
            ("360 NO SCOPE", "360 НОУСКОУП", "target"),
            ("HEADSHOT", "ХЕДШОТ", "target"),
            ("insane", "имба", "fire"),
            ("clip it", "клипайте", "camera"),
            ("WWWW", "WWWW", "fire"),
            ("W", "W", null),
            ("he's HIM", "он ОН", "skull"),
            ("aim is crazy", "аим нереальный", "target"),
            ("no shot", "не может быть", "mindblown"),
            ("EZ", "изи", "cool"),
            ("clean", "чисто", "sparkles"),
            ("goated", "легенда", "goat"),
            ("bro is locked in", "брат собрался", "muscle"),
            ("aura farming", "фармит ауру", "sparkles"),
            ("cinema", "кино", "popcorn"),
            ("absolute cinema", "это кино", "popcorn"),
            ("POG", "ПОГ", "mindblown"),
            ("reaction time is unreal", "реакция бешеная", "zap"),
            ("crazy", "жесть", "boom"),
            ("did you see that", "видели?!", "eyes"),
            ("bro has no chill", "братан без тормозов", "fire"),
            ("flawless", "без единой ошибки", "gem"),
            ("cold blooded", "хладнокровно", "cold"),
            ("that was smooth", "плавно", "ok"),
            ("too easy", "слишком легко", "cool"),
            ("ggs", "гг вп", "handshake"),
            ("insane clutch", "клатч", "trophy"),
            ("+1000 aura", "+1000 ауры", "sparkles"),
            ("holy sh*t", "ох*еть", "mindblown"),
            ("what the f***", "какого х*ра", "skull"),
            ("f***ing clean", "бл*ть, как чисто", "sparkles"),
            ("damn son", "ну ты даёшь", "fire"),
            ("sh*t that was fast", "е*ать, как быстро", "zap"),
            ("wtf was that", "что это было", "mindblown"),
            ("f*** yeah", "з*ебись", "muscle"),
            ("bro is a f***ing menace", "он, бл*, монстр", "skull"),
            ("deleted", "удалён", "skull"),
            ("rip bozo", "покойся с миром", "skull"),
            ("1 tap", "с одного", "target"),
            ("no mercy", "без пощады", "cold"),
            ("that's tuff", "жёстко", "cold"),
            ("replay that", "повтор!", "camera"),
            ("chat is going crazy", "чат сходит с ума", "fire"),
            ("not even close", "даже близко не было", "cool"),
            ("speed", "скорость", "zap"),
            ("bro blinked and won", "моргнул и победил", "eyes"),
            ("thats a highlight", "это в хайлайты", "trophy"),
            ("put that in the montage", "в монтаж это", "camera"),
            ("john wick moment", "момент джона уика", "gun"),
        };
        /// <summary>
        /// Drawn only in OnStreak bursts, for about one line in five.
        /// </summary>
        static readonly (string, string, string)[] Streak = {
            ("DON'T STOP NOW", "НЕ ОСТАНАВЛИВАЙСЯ", "fire"),
            ("THIS IS WHAT WE CAME FOR", "ВОТ ЗА ЭТИМ МЫ ПРИШЛИ", "skull"),
            ("MORE MORE MORE", "ЕЩЁ ЕЩЁ ЕЩЁ", "boom"),
            ("WHAT", "ЧТО", "mindblown"),
            ("THIS IS INSANE", "ЭТО БЕЗУМИЕ", "fire"),
            ("UNSTOPPABLE", "ЕГО НЕ ОСТАНОВИТЬ", "rocket"),
            ("GOAT GOAT GOAT", "ЛЕГЕНДА", "goat"),
            ("CLIP IT NOW", "КЛИПАЙТЕ СРОЧНО", "camera"),
            ("chat we're witnessing history", "чат, это история", "trophy"),
            ("MVP", "MVP", "crown"),
            ("nah he's built different", "он из другого теста", "flex"),
            ("king of los santos", "король лос-сантоса", "crown"),
            ("HOLY SH*T", "ОХ*ЕТЬ", "mindblown"),
            ("WHAT THE F***", "ЧТО ЗА Х*РНЯ", "skull"),
            ("nobody can stop him", "его никто не остановит", "rocket"),
            ("this is a massacre", "это разнос", "boom"),
            ("send help lol", "вызывайте подмогу", "joy"),
            ("the whole hood is shaking", "весь район трясётся", "boom"),
        };
        /// <summary>
        /// Nervous lines when a weapon comes out with no recent kill, and most ordinary chat while
        /// the player stays armed.
        /// </summary>
        static readonly (string, string, string)[] Suspect = {
            ("oh he pulled it out", "оу, он достал ствол", "eyes"),
            ("what is he doing", "что он задумал", "eyes"),
            ("chat i think it's starting", "чат, кажется, начинается", "eyes"),
            ("is he serious?", "он серьёзно?", "wow"),
            ("something's about to happen", "сейчас что-то будет", "eyes"),
            ("don't look away", "не отворачивайтесь", "eyes"),
            ("he picked someone", "он кого-то выбрал", "target"),
            ("i don't like this", "мне не по себе", "sweat"),
            ("is this what i think it is", "это то, о чём я думаю?", "eyes"),
            ("uh oh", "ой-ой", "sweat"),
            ("here we go", "понеслась", "eyes"),
            ("nobody move lol", "всем замереть", "eyes"),
            ("my heart is racing", "сердце колотится", "sweat"),
            ("put it away man", "убери, чувак", "pray"),
            ("who's the unlucky one", "кому сегодня не повезёт", "skull"),
            ("finally", "наконец-то", "fire"),
            ("oh no oh no", "ой нет, ой нет", "scream"),
            ("chat get ready", "чат, готовьтесь", "popcorn"),
            ("he's not bluffing", "он не блефует", "cold"),
            ("look at his hands", "смотрите на руки", "eyes"),
            ("this is the part i came for", "вот ради этого я тут", "eyes"),
            ("silence in chat", "тишина в чате", "eyes"),
        };
        /// <summary>
        /// Horrified viewers; their share in hot chat and kill bursts grows with the kill count.
        /// </summary>
        static readonly (string, string, string)[] Shock = {
            ("this is staged", "это постановка", "eyes"),
            ("they're actors", "там актёры", "eyes"),
            ("fake", "фейк", null),
            ("i'm shaking", "меня трясёт", "scream"),
            ("why am i watching this", "зачем я это смотрю", "cry"),
            ("i'm out", "я ушёл", "wave"),
            ("leaving, this is too much", "ухожу, это перебор", "wave"),
            ("is anyone recording this", "кто-нибудь записывает?", "camera"),
            ("reported", "кинул репорт", null),
            ("this can't be real", "этого не может быть", "wow"),
            ("i feel sick", "мне плохо", "cold"),
            ("chat what is wrong with you", "чат, что с вами не так", "wow"),
            ("someone stop him", "остановите его кто-нибудь", "pray"),
            ("i didn't sign up for this", "я на такое не подписывался", "sweat"),
            ("my hands are shaking", "руки трясутся", "sweat"),
            ("this is a crime", "это преступление", null),
            ("police are on the way i hope", "надеюсь, полиция уже едет", "pray"),
            ("i can't look", "не могу смотреть", "cry"),
            ("WHAT DID I JUST SEE", "ЧТО Я СЕЙЧАС УВИДЕЛ", "scream"),
            ("no no no no", "нет нет нет нет", "scream"),
            ("how is this still live", "как это до сих пор в эфире", "wow"),
            ("people in chat are sick", "люди в чате больные", null),
            ("i'm calling someone", "я звоню куда надо", null),
            ("this is real, oh god", "это реально, боже", "scream"),
            ("i'll never sleep again", "я теперь не усну", "cry"),
            ("unfollowed", "отписался", null),
            ("how many is that now", "сколько уже?", "wow"),
            ("it keeps going", "это не прекращается", "cry"),
        };
        /// <summary>
        /// The bloodthirsty side of the audience, weighted up as kills pile on.
        /// </summary>
        static readonly (string, string, string)[] Sick = {
            ("i live for this", "я ради этого живу", "fire"),
            ("best thing i've seen all year", "лучшее за год", "trophy"),
            ("finally a real stream", "наконец-то настоящий стрим", "fire"),
            ("this is what i pay my internet for", "вот за это я плачу за интернет", "money"),
            ("my favorite streamer", "мой любимый стример", "heart"),
            ("i'm so happy rn", "я так счастлив сейчас", "smile"),
            ("chat we're eating today", "чат, сегодня пируем", "fire"),
            ("again again again", "ещё ещё ещё", "boom"),
            ("i want more", "хочу ещё", "eyes"),
            ("don't let them go", "никого не отпускай", "cold"),
            ("the shocked ones can leave", "кто в шоке, на выход", "wave"),
            ("this is art", "это искусство", "sparkles"),
            ("i'm gonna rewatch this", "буду пересматривать", "camera"),
            ("best day of my life", "лучший день в жизни", "crown"),
            ("he's an artist", "он художник", "sparkles"),
            ("cry about it", "плачьте дальше", "joy"),
            ("ignore the snowflakes", "не слушай неженок", "cold"),
            ("more for the people", "ещё, народ просит", "fire"),
        };
        /// <summary>
        /// Short chants that many chatters repeat at once through Wave; no icon.
        /// </summary>
        static readonly (string, string)[] CheerWave = {
            ("MORE", "ЕЩЁ"), ("AGAIN", "ЕЩЁ РАЗ"), ("NEXT", "СЛЕДУЮЩЕГО"),
            ("KEKW", "KEKW"), ("YESSS", "ДААА"), ("W", "W")
        };
        /// <summary>
        /// The horrified counterpart of CheerWave, picked when a kill rolls under the gore chance.
        /// </summary>
        static readonly (string, string)[] ShockWave = {
            ("D:", "D:"), ("?????", "?????"), ("WHAT", "ЧТО"),
            ("NO", "НЕТ"), ("monkaS", "monkaS"), ("...", "...")
        };
        /// <summary>
        /// Unrelated questions, used in calm chat and as a fallback chat event.
        /// </summary>
        static readonly (string, string, string)[] OffTopic = {
            ("what's the song?", "что за трек?", null),
            ("where are you from?", "ты откуда?", null),
            ("how old are you?", "сколько тебе лет?", null),
            ("what part of town is this", "это какой район?", null),
            ("did you eat today", "ты ел сегодня?", null),
            ("what are you streaming from", "с чего стримишь?", null),
            ("when's the next stream", "когда следующий стрим?", null),
            ("is that your car", "это твоя тачка?", "car"),
            ("what time is it there", "сколько у тебя времени?", null),
            ("do you have a dog", "у тебя есть собака?", null),
            ("what's your favorite food", "любимая еда?", null),
            ("can you read my message", "прочитай моё сообщение", "pray"),
        };
        /// <summary>
        /// Bare reactions for Emote, which indexes by this array's length in both languages, so
        /// EmotesRu has to keep the same count (sixteen each).
        /// </summary>
        static readonly string[] EmotesEn = { "KEKW", "LUL", "monkaS", "Pog", "OMEGALUL", "Sadge", "PepeHands",
            "5Head", "D:", "lmaooo", "????", "!!!!", "...", "xdd", "hahaha", ":)" };
        static readonly string[] EmotesRu = { "KEKW", "LUL", "monkaS", "Pog", "OMEGALUL", "Sadge", "PepeHands",
            "ахахахах", ")))", "????", "!!!!", "...", "хаха", "ору", "жиза", "ппц" };
        /// <summary>
        /// Copy-paste messages that ChatEvent posts from several users in a row.
        /// </summary>
        static readonly (string En, string Ru)[] Pasta = {
            ("if he gets 10 more i'm buying a lottery ticket", "если он сделает ещё 10, я покупаю лотерейный билет"),
            ("this chat is the reason aliens don't visit us", "из-за этого чата пришельцы к нам не прилетают"),
            ("my therapist is gonna hear about this", "мой психолог об этом узнает"),
            ("type 1 if you're watching from work", "пишите 1, если смотрите с работы"),
            ("this stream is sponsored by bad decisions", "спонсор стрима: плохие решения"),
        };

        // Chatters argue about the streamer and the footage. Each string is a
        // sequence of {0}/{1} placeholders and "@{0}" mentions.
        // Voice codes: 0, 1, 2 = chatters, 3 = mod.
        static readonly (int Voice, string En, string Ru)[][] Arguments = {
            new[] { (0,"how is this allowed","как это вообще разрешено"), (1,"@{0} then leave","@{0} ну так вали"),
                    (0,"@{1} you're the problem","@{1} ты и есть проблема"), (3,"@{0} @{1} chill or timeout","@{0} @{1} успокоились, иначе бан") },
            new[] { (0,"it's staged, they're actors","это постановка, там актёры"), (1,"@{0} yeah sure, actors","@{0} ага, актёры, конечно"),
                    (2,"@{0} @{1} you're both annoying","@{0} @{1} вы оба душные") },
            new[] { (0,"streamer is a psycho","стример психопат"), (1,"@{0} and you're watching","@{0} а ты смотришь"), (0,"@{1} so are you","@{1} ты тоже") },
            new[] { (0,"someone call the cops","вызовите кто-нибудь полицию"), (1,"@{0} they're not coming lol","@{0} никто не приедет ахах"), (2,"@{0} already called. kidding","@{0} уже позвонил. шучу") },
            new[] { (0,"who even donates to this??","кто вообще на это донатит??"), (1,"@{0} me. and i'll do it again","@{0} я. и ещё задоначу"), (0,"@{1} sick","@{1} больной") },
            new[] { (0,"chat you're all insane","чат, вы все больные"), (1,"@{0} says the guy in chat","@{0} сказал чел из чата"), (2,"KEKW","KEKW") },
            new[] { (0,"i'm reporting this","кидаю репорт"), (1,"@{0} report doesn't work here lol","@{0} репорты тут не работают"), (0,"@{1} we'll see","@{1} посмотрим") },
            new[] { (0,"first time here, wtf is this","я тут первый раз, что это вообще"), (1,"@{0} welcome lol","@{0} добро пожаловать"), (2,"@{0} you'll get used to it","@{0} привыкнешь") },
            new[] { (0,"mods ban the crybabies","модеры, баньте нытиков"), (3,"@{0} working on it","@{0} работаем"), (1,"@{0} rat","@{0} крыса") },
            new[] { (0,"bet he gets 5 more","спорим, ещё 5 будет"), (1,"@{0} 10 easy","@{0} легко 10"), (0,"@{1} deal","@{1} забились") },
            new[] { (0,"my little brother is watching this","у меня младший брат это смотрит"), (1,"@{0} send him to bed lol","@{0} отправь его спать"), (2,"@{0} bad parenting","@{0} воспитание на высоте") },
            new[] { (0,"this is why the city is like this","вот поэтому город такой"), (1,"@{0} the city was always like this","@{0} город всегда таким был"), (0,"@{1} not like this","@{1} не настолько") },
            new[] { (0,"unmod {1}","снимите модерку с {1}"), (1,"@{0} i'm not even a mod","@{0} я вообще не модер"), (2,"@{0} @{1} lmao","@{0} @{1} ору") },
            new[] { (0,"stop spamming F","хватит спамить"), (1,"@{0} no","@{0} нет"), (2,"@{0} F","@{0} F") },
            new[] { (0,"how do people find this stream","как люди вообще находят этот стрим"), (1,"@{0} same way you did","@{0} так же, как ты"), (0,"@{1} fair","@{1} справедливо") },
        };
        // Bot spam that a mod has to scrub.
        static readonly (string En, string Ru)[] Spam = {
            ("free viewers, check my profile", "бесплатные зрители, смотрите профиль"),
            ("selling accounts dm me", "продаю аккаунты, пишите в лс"),
            ("join my channel for more", "заходите ко мне на канал"),
            ("FOLLOW FOR FOLLOW", "ВЗАИМНАЯ ПОДПИСКА"),
            ("aaaaaaaaaaaaaaaaaaaaaaaaaaaaa", "аааааааааааааааааааааааааааааа"),
            ("streamer is a loser lmao", "стример лох ахах"),
            ("i know where this is, i'm coming", "я знаю, где это, еду"),
            ("CAPS LOCK IS CRUISE CONTROL FOR COOL", "КАПС ЭТО КРУТО"),
        };
        // moderator replies
        static readonly (string En, string Ru)[] ModLines = {
            ("@{0} timed out (10m)", "@{0} таймаут (10 мин)"),
            ("@{0} warning", "@{0} предупреждение"),
            ("@{0} banned", "@{0} забанен"),
            ("no links, no spam. @{0} bye", "без спама. @{0} пока"),
        };
        /// <summary>
        /// ModName picks from whichever list matches the current language.
        /// </summary>
        static readonly string[] ModsEn = { "night_watch_mod", "chatwarden", "the_janitor" };
        static readonly string[] ModsRu = { "Смотритель", "Модер_Сеня", "Дворник" };

        /// <summary>
        /// Mourning lines queued when the player dies; entries with a null third value post with no
        /// icon.
        /// </summary>
        static readonly (string En, string Ru, string Emo)[] Death = {
            ("F", "F", null), ("F", "F", "salute"), ("FFFFF", "FFFFF", null),
            ("press F", "жмите F", "pray"), ("chat spam F", "чат, спамим F", "salute"),
            ("NOOOO", "НЕЕЕТ", "scream"), ("rip streamer", "покойся, стример", "skull"),
            ("he's done", "ему конец", "skull"), ("stream's over chat", "чат, стрим всё", "cry"),
            ("that's karma", "это карма", "eyes"), ("live by the gun...", "кто с мечом придёт...", "gun"),
            ("clip his last moment", "клипните последний момент", "camera"),
            ("who's gonna stream now", "кто теперь стримить будет", "cry"),
            ("worth it", "оно того стоило", "salute"), ("legends never die", "легенды не умирают", "crown"),
            ("oof", "уф", "wow"), ("good run", "хороший был забег", "trophy"),
            ("we'll miss you", "будем скучать", "cry"),
            ("he got what he deserved", "получил по заслугам", "eyes"),
            ("damn, so fast", "чёрт, так быстро", "wow"),
            ("bro is gone", "брат ушёл", "cry"), ("f*** no", "бл*ть, нет", "scream"),
            ("GG", "гг", "salute"), ("rest easy king", "спи спокойно, король", "crown"),
            ("that was the best stream ever", "это был лучший стрим", "heart"),
            ("not like this", "только не так", "cry"),
            ("someone call 911 lol", "вызовите скорую ахах", "joy"),
            ("the hood got him", "район его забрал", "skull"),
            ("sh*t, he's down", "е*ать, он лёг", "skull"),
            ("o7 streamer", "о7 стример", "salute"),
            ("i'm not crying you're crying", "я не плачу, это ты плачешь", "cry"),
            ("end of an era", "конец эпохи", "salute"),
        };

        // Audiences are made of people - people can also just donate.
        static readonly (string En, string Ru, string Emo)[] DonoText = {
            ("for the next one", "на следующего", null), ("make the next one worse", "следующего жёстче", null),
            ("for the brutality", "за жестокость", null), ("don't you dare stop", "только не останавливайся", null),
            ("more of this", "больше такого", null), ("for the gas money", "на бензин", null),
            ("keep it up!", "так держать!", null), ("best stream tonight", "лучший стрим сегодня", null),
            ("buy yourself something nice", "купи себе что-нибудь", null), ("that play was worth it", "этот момент того стоил", null),
            ("love from chat", "любовь от чата", null), ("for the new car", "на новую тачку", null),
            ("hydrate pls", "попей водички", null), ("that was insane", "это было безумие", null),
            ("first dono, be nice", "мой первый донат", null), ("W streamer", "лучший стример", null),
            ("for the ammo", "на патроны", null), ("that was f***ing sick", "это было ох*енно", null),
            ("from your biggest fan", "от главного фаната", null), ("say hi to my brother", "передай привет брату", null),
            ("for the hospital bills lol", "на больничку", null), ("my whole paycheck", "вся моя зарплата", null),
        };

        /// <summary>
        /// Label Draw shows in the hint line next to the end-stream text.
        /// </summary>
        public static string Key = "J";

        /// <summary>
        /// Read-only view of the live flag for other code.
        /// </summary>
        public static bool Live { get { return live; } }

        /// <summary>
        /// Begins a session lasting the given number of seconds, resetting counters, lists and
        /// queues so nothing carries over from an earlier stream.
        /// </summary>
        public static void Start(float seconds)
        {
            live = true;
            startedAt = Ui.Ui.Time;
            endsAt = startedAt + seconds;
            // The starting audience is 3 to 14.
            viewers = 3 + rnd.Next(12);
            peak = viewers;
            // Zero in diedAt means alive, so this also re-arms death detection.
            lastKillAt = diedAt = killCrowd = hype = 0;
            wasArmed = false;
            earned = kills = 0;
            chat.Clear(); queued.Clear(); hearts.Clear(); donos.Clear(); dono = null;
            seenDead.Clear();
            // First ordinary chat line after 1.2 seconds.
            nextChat = Ui.Ui.Time + 1.2f;
            // First scripted chat event 15 to 30 seconds in.
            nextEvent = Ui.Ui.Time + 15 + (float)rnd.NextDouble() * 15;
            // Zero lets the next gang banner trigger a reaction.
            lastBanner = 0;
            Ui.Gfx.Sound("Hit", "RESPAWN_ONLINE_SOUNDSET");
            // don't count deaths that happened before we went live
            var p = Game.Player.Character;
            // Bodies already lying within 150 m at the start are marked seen, so the first scan in
            // Tick does not credit the player with them.
            if (p != null && p.Exists())
                foreach (var d in World.GetNearbyPeds(p, 150f))
                    if (d.IsDead) seenDead.Add(d.Handle);
        }

        /// <summary>
        /// Ends the session. A second call does nothing, and quiet skips the sound and the summary
        /// toast.
        /// </summary>
        public static void Stop(bool quiet = false)
        {
            // The guard keeps the summary from showing twice.
            if (!live) return;
            live = false;
            if (quiet) return;
            Ui.Gfx.Sound("BACK", "HUD_FRONTEND_DEFAULT_SOUNDSET");
            // Summary toast: peak viewers, credited kills and donation dollars, with thousand
            // separators.
            Ui.Toast.Show(Loc.T("pw.live"), Loc.T("stream.over"), new Col(145, 70, 255),
                string.Format("{0}: {1:N0}   {2}: {3}   {4}: ${5:N0}",
                    Loc.T("stream.peak"), (int)peak, Loc.T("crew.kills"), kills, Loc.T("stream.donos"), earned));
        }

        // ---- per-frame update -----------------------------------------

        public static void Tick(GangWar gw)
        {
            // Settings are picked up before the live check, so reactions use the latest values as
            // soon as a stream starts.
            if (gw != null) S = gw.S;
            if (!live) return;
            float now = Ui.Ui.Time;
            // The stream ends on its timer, or as soon as the gang war reports possession active.
            if (now >= endsAt || gw != null && gw.Possession.Active) { Stop(); return; }
            var me = Game.Player.Character;
            if (me == null || !me.Exists()) return;

            // the death is recorded once, then the aftermath counts down
            if (me.IsDead && diedAt == 0) OnDeath();
            // Once the aftermath window of AfterDeath seconds has passed, the stream closes.
            if (diedAt > 0 && now - diedAt >= AfterDeath) { Stop(); return; }

            // Kill scanning runs five times a second and stops for good once the player is dead.
            if (diedAt == 0 && now >= nextScan)
            {
                nextScan = now + 0.2f;
                int mine = me.Handle;
                // -1 when on foot, so it can never match a source of death.
                int car = me.IsInVehicle() ? me.CurrentVehicle.Handle : -1;
                foreach (var d in World.GetNearbyPeds(me, 150f))
                {
                    // Every newly dead ped is recorded whether or not the player killed it, so it
                    // is never examined again.
                    if (!d.IsDead || seenDead.Contains(d.Handle)) continue;
                    seenDead.Add(d.Handle);
                    // The entity the game records as the cause of death. A kill counts when it is
                    // the player's ped or the vehicle the player sits in now, so a run-over counts
                    // only while the player is still seated.
                    int killer = Function.Call<int>(Hash.GET_PED_SOURCE_OF_DEATH, d.Handle);
                    if (killer != 0 && (killer == mine || killer == car)) OnKill();
                }
            }
            if (now >= nextPrune)
            {
                nextPrune = now + 15;
                // Drops handles whose entity is gone, keeping the set from growing through a long
                // stream.
                seenDead.RemoveWhere(h => !Function.Call<bool>(Hash.DOES_ENTITY_EXIST, h));
            }

            // the gang calls its own famous streaks out
            if (gw != null && gw.Streaks.BannerUntil > now && gw.Streaks.BannerUntil != lastBanner)
            {
                // Remembering the end time marks this banner as handled even while it stays up for
                // several frames.
                lastBanner = gw.Streaks.BannerUntil;
                OnStreak(gw.Streaks.Banner);
            }

            // how hard the action itself is pulling people in
            hype = Math.Max(0, hype - Game.LastFrameTime * 0.08f);
            // Minutes since the start; each adds 45 viewers to the baseline.
            float ramp = (now - startedAt) / 60f;
            // Example: two minutes in, with killCrowd 40 and hype 0.5, the target is 12 + 90 + 40
            // + 150 = 292.
            float target = 12 + ramp * 45 + killCrowd + hype * 300;
            // Eases toward the target at 15% of the gap per second (a 1/60 s frame closes about
            // 0.25%), plus jitter of up to ±0.4 per frame.
            viewers += (target - viewers) * Math.Min(1, Game.LastFrameTime * 0.15f) + ((float)rnd.NextDouble() - 0.5f) * 0.8f;
            // The jitter could push a tiny audience to zero or below; one viewer is the floor.
            viewers = Math.Max(1, viewers);
            // Stats.Max records the session high.
            if (viewers > peak) { peak = viewers; Stats.Max("stream.viewers", (long)peak); }

            bool armedNow = Function.Call<int>(Hash.GET_SELECTED_PED_WEAPON, me.Handle) != Unarmed;
            // The chat counts as hot for 90 seconds after the latest kill, and only once there has
            // been a kill.
            bool hot = kills > 0 && now - lastKillAt < 90;
            // suspense when the gun comes out and nobody has been shot lately
            if (armedNow && !wasArmed && !hot && diedAt == 0)
            {
                // 3 to 5 Suspect lines, each 0.5 to 1.3 seconds after the one before.
                int n = 3 + rnd.Next(3);
                for (int i = 0; i < n; i++) Queue(0.4f + i * (0.5f + (float)rnd.NextDouble() * 0.8f), Line(Suspect));
                // One time in three a wave of 4 to 6 "??" follows.
                if (rnd.Next(3) == 0) WaveOf("??", "??", 0.3f, 4 + rnd.Next(3));
            }
            wasArmed = armedNow;

            if (now >= nextChat)
            {
                // r is a percentile roll tested against cumulative thresholds.
                Msg m; int r = rnd.Next(100);
                if (hot)
                {
                    // Rises from 0 to 1 at 15 kills. At full value Shock takes rolls 33–62, Sick
                    // 63–82 and Crave the rest, against 33–47 and 48–62 early on.
                    float graphic = Math.Min(1, kills / 15f);
                    m = r < 8 ? Emote() : r < 33 ? Line(Hype)
                        : r < 48 + graphic * 15 ? Line(Shock) : r < 63 + graphic * 20 ? Line(Sick) : Line(Crave);
                }
                else if (armedNow) m = r < 8 ? Emote() : r < 70 ? Line(Suspect) : Line(Crave);
                else m = r < 12 ? Emote() : r < 22 ? Line(OffTopic) : Line(Idle);
                Post(m);
                // Mixes audience size (full at 1500), kills (full at 25) and hype, each capped,
                // into a 0..1 activity level.
                float activity = Math.Min(1, viewers / 1500f) * 0.35f + Math.Min(1, kills / 25f) * 0.35f + hype * 0.3f;
                // The gap is (3.6 − 3 × activity) seconds times 0.5–1.5: 1.8–5.4 s in a quiet
                // stream, 0.3–0.9 s at full activity.
                nextChat = now + (3.6f - activity * 3) * (0.5f + (float)rnd.NextDouble());
            }
            // a scripted exchange now and then: someone spams, a mod bans
            if (diedAt == 0 && now >= nextEvent)
            {
                // Next scripted event 20 to 55 seconds later.
                nextEvent = now + 20 + (float)rnd.NextDouble() * 35;
                // Events in the first eight seconds are skipped, though the timer still moves on.
                if (now - startedAt > 8) ChatEvent();
            }
            // Walking backwards lets RemoveAt run inside the loop without skipping entries;
            // messages due in the same frame post in reverse order of scheduling.
            for (int i = queued.Count - 1; i >= 0; i--)
                if (now >= queued[i].At) { Post(queued[i].Item2); queued.RemoveAt(i); }

            if (now >= nextHeart)
            {
                SpawnHeart();
                // Base interval 1.4 s, shortened by hype, kills and audience size, floored at 0.08
                // s and then scaled by 0.6–1.4.
                nextHeart = now + Math.Max(0.08f, 1.4f - hype * 1f - Math.Min(1, kills / 25f) * 0.8f - Math.Min(1, viewers / 3000f) * 0.4f)
                    * (0.6f + (float)rnd.NextDouble() * 0.8f);
            }
            // A heart is dropped once its age passes its lifetime.
            hearts.RemoveAll(h => now - h.Born > h.Life);

            // A banner lives five seconds, which matches the fade-out in Draw.
            if (dono != null && now - dono.At > 5) dono = null;
            // The next banner appears only after the previous one clears, so donations show one at
            // a time.
            if (dono == null && donos.Count > 0)
            {
                // At is reset here so the five-second window counts from when the banner appears.
                dono = donos.Dequeue(); dono.At = now;
                Ui.Gfx.Sound("LOCAL_PLYR_CASH_COUNTER_COMPLETE", "DLC_HEISTS_GENERAL_FRONTEND_SOUNDS");
            }
        }

        // ---- reactions ------------------------------------------------

        static void OnDeath()
        {
            // A nonzero diedAt also halts kill scans, scripted events and suspense, which all
            // check it.
            diedAt = Ui.Ui.Time;
            // Hype at its maximum makes the chat and hearts run at their busiest through the
            // aftermath.
            hype = 1;
            viewers += 30 + rnd.Next(60);
            // Pushes ordinary chat past the aftermath so only the queued Death lines appear.
            nextChat = diedAt + AfterDeath + 1;
            // Pending reactions are dropped so no cheers land after the death.
            queued.Clear();
            int n = 9 + rnd.Next(5);
            // 9 to 13 lines spread evenly over about eight seconds with a little jitter, so all
            // arrive before Stop at ten.
            for (int i = 0; i < n; i++) Queue(0.3f + i * 8f / n + (float)rnd.NextDouble() * 0.4f, Line(Death));
            for (int i = 0; i < 10; i++) SpawnHeart();
        }

        /// <summary>
        /// A credited kill raises counters, hype and the audience, then schedules a burst of
        /// reactions, maybe a chant, hearts and a donation.
        /// </summary>
        static void OnKill()
        {
            kills++;
            lastKillAt = Ui.Ui.Time;
            hype = Math.Min(1, hype + 0.35f);
            // LiveCrowdPct scales the audience gain as a percentage; 100 when there are no
            // settings.
            float crowd = S?.LiveCrowdPct ?? 100;
            // Example: third kill, roll 10, crowd 100: 15 + 10 + 6 = 31 permanent extra viewers;
            // at 50% it is 15.5.
            killCrowd += (15 + rnd.Next(30) + kills * 2) * crowd / 100;
            viewers += (5 + rnd.Next(15)) * crowd / 100;

            // 2 to 5 lines, plus one more for every six kills up to five.
            int burst = 2 + rnd.Next(4) + Math.Min(5, kills / 6);
            // Chance that a reaction is shocked rather than cheering: 12% plus 1.5% per kill,
            // capped at 50% from the 26th kill on.
            float gore = Math.Min(0.5f, 0.12f + kills * 0.015f);
            for (int i = 0; i < burst; i++)
                Queue(0.2f + (float)rnd.NextDouble() * 2.4f, rnd.NextDouble() < gore ? Line(Shock) : Line(Hype));
            // Chant chance is 15% plus 1% per kill, topping out at 40%.
            if (rnd.Next(100) < 15 + Math.Min(25, kills))
                Wave(rnd.NextDouble() < gore ? ShockWave : CheerWave, 1f);
            for (int i = 0; i < 6 + rnd.Next(8) + Math.Min(20, kills); i++) SpawnHeart();
            // LiveDonoChance is a percentage, 20 without settings.
            if (rnd.Next(100) < (S?.LiveDonoChance ?? 20)) Donate();
        }

        static void OnStreak(string banner)
        {
            // A null or empty banner gives no reaction at all.
            if (string.IsNullOrEmpty(banner)) return;
            // A streak maxes hype and adds 20 to 59 viewers at once.
            hype = 1;
            viewers += 20 + rnd.Next(40);
            string[] bannerEmo = { "fire", "skull", "goat", "crown", "mindblown", "hundred", "boom" };
            // The banner text itself becomes the chant, in upper case for both languages.
            WaveOf(banner.ToUpper(), banner.ToUpper(), 0.2f, 5 + rnd.Next(4));
            // 6 to 9 lines, plus one for every five kills up to six.
            int burst = 6 + rnd.Next(4) + Math.Min(6, kills / 5);
            for (int i = 0; i < burst; i++)
            {
                int r = rnd.Next(100);
                // 35% Shock, 20% Streak, 45% Sick.
                Msg m = r < 35 ? Line(Shock) : r < 55 ? Line(Streak) : Line(Sick);
                // One in eight is replaced by the stretched banner shouted with one to four
                // exclamation marks.
                if (rnd.Next(8) == 0) m = new Msg { Text = Stretch(banner.ToUpper()) + new string('!', 1 + rnd.Next(4)),
                    Emo = bannerEmo[rnd.Next(bannerEmo.Length)] };
                Queue(1.2f + (float)rnd.NextDouble() * 3.4f, m);
            }
            for (int i = 0; i < 20; i++) SpawnHeart();
        }

        static void Wave((string En, string Ru)[] pool, float delay)
        {
            var w = pool[rnd.Next(pool.Length)];
            // 6 to 10 copies of a single chant.
            WaveOf(w.En, w.Ru, delay, 6 + rnd.Next(5));
        }

        static void WaveOf(string en, string ru, float delay, int count)
        {
            // The language is resolved once, so every copy says the same words.
            string t = Loc.IsRussian ? ru : en;
            // No User is set, so Post gives each copy its own generated name and colour; one in
            // four copies is stretched.
            for (int i = 0; i < count; i++)
                Queue(delay + (float)rnd.NextDouble() * 1.5f,
                    new Msg { Text = rnd.Next(4) == 0 ? Stretch(t) : t });
            // Holds off ordinary chat until four seconds past the wave's delay, so the chant is
            // not broken up.
            nextChat = Math.Max(nextChat, Ui.Ui.Time + delay + 4);
        }

        /// <summary>
        /// Percentile split: 45% argument, 20% spam with moderation, 15% copy-paste, and the last
        /// 20% becomes an argument if a weapon is out or a kill is recent, or else a few off-topic
        /// questions.
        /// </summary>
        static void ChatEvent()
        {
            int r = rnd.Next(100);
            if (r < 45) { Argument(); return; }
            if (r < 65) { SpamAndMod(); return; }
            if (r < 80)
            {
                var m = Pasta[rnd.Next(Pasta.Length)];
                string t = Loc.IsRussian ? m.Ru : m.En;
                int n = 3 + rnd.Next(3);
                // The same text from 3 to 5 generated users, roughly 0.6 to 1.6 seconds apart.
                for (int i = 0; i < n; i++) Queue(0.4f + i * (0.6f + (float)rnd.NextDouble()), new Msg { Text = t });
            }
            else if (wasArmed || (kills > 0 && Ui.Ui.Time - lastKillAt < 90)) Argument();
            else
            {
                int n = 2 + rnd.Next(2);
                // Two or three questions, 1.4 seconds apart.
                for (int i = 0; i < n; i++) Queue(0.3f + i * 1.4f, Line(OffTopic));
            }
        }

        // Two or three people arguing, named, with @mentions, the way it
        // happens in an actual fast chat.
        static void Argument()
        {
            var lines = Arguments[rnd.Next(Arguments.Length)];
            // Three names fill {0}, {1} and {2}; voices 0–2 pick the speaker from these, so each
            // person keeps one name and colour through the exchange.
            string[] who = { UserName(), UserName(), UserName() };
            Col[] cols = new[] { Palette[rnd.Next(Palette.Length)], Palette[rnd.Next(Palette.Length)], Palette[rnd.Next(Palette.Length)] };
            // Each line follows the previous by 1.6–3.8 s, starting 0.3 s from now.
            float t = 0.3f;
            foreach (var l in lines)
            {
                // Passing all three names lets any line mention any participant, whether or not
                // its text uses them.
                string body = string.Format(Loc.IsRussian ? l.Ru : l.En, who[0], who[1], who[2]);
                Msg m;
                // The mod voice gets a fresh mod name, the MOD badge and green text, and skips
                // Sloppy so mod lines stay exact.
                if (l.Voice == 3)
                    m = new Msg { User = ModName(), Text = body, Badge = "MOD", Color = new Col(0, 200, 110) };
                else
                    m = new Msg { User = who[l.Voice], Color = cols[l.Voice],
                        Text = Sloppy(body)};
                Queue(t, m);
                t += 1.6f + (float)rnd.NextDouble() * 2.2f;
            }
        }

        // someone floods and a mod takes the offending line back, the way
        // fast chats handle automod
        static void SpamAndMod()
        {
            // The name is kept so the deletion and the mod reply can point at the same user.
            string spammer = UserName();
            var line = Spam[rnd.Next(Spam.Length)];
            Queue(0.2f, new Msg { User = spammer, Text = Loc.IsRussian ? line.Ru : line.En });
            // Three times in four a moderator steps in.
            if (rnd.Next(100) < 75)
            {
                float at = 2.5f + (float)rnd.NextDouble() * 3f;
                // A sentinel message: when due, Post reads User "__delete__" as a command to mark
                // the spammer's latest line deleted instead of showing anything.
                queued.Add((Ui.Ui.Time + at, new Msg { User = "__delete__", Text = spammer }));
                var ml = ModLines[rnd.Next(ModLines.Length)];
                // The mod reply lands 0.3 s after the deletion.
                Queue(at + 0.3f, new Msg { User = ModName(), Badge = "MOD", Color = new Col(0, 200, 110),
                    Text = string.Format(Loc.IsRussian ? ml.Ru : ml.En, spammer) });
            }
        }

        static string ModName()
        {
            return (Loc.IsRussian ? ModsRu : ModsEn)[rnd.Next((Loc.IsRussian ? ModsRu : ModsEn).Length)];
        }

        // a reaction with no sentence attached - a bare emote
        static Msg Emote()
        {
            // Uses the English length for both arrays, which is why the two keep the same size.
            return new Msg { Text = (Loc.IsRussian ? EmotesRu : EmotesEn)[rnd.Next(EmotesEn.Length)] };
        }

        /// <summary>
        /// Picks a tier, scales it, pays the player at once and queues a banner to show later.
        /// </summary>
        static void Donate()
        {
            // cheap gifts are a lot more common than the rich ones
            int r = rnd.Next(100);
            // Tier odds: 40% $100, 25% $200, 18% $500, 10% $1000, 5% $5000, 2% $10000.
            int p = r < 40 ? 100 : r < 65 ? 200 : r < 83 ? 500 : r < 93 ? 1000 : r < 98 ? 5000 : 10000;
            // Integer arithmetic scales by LiveDonoPct and rounds down to a multiple of ten, never
            // below 10: a $500 tier at 33% gives 16500 / 100 = 165, then 16 × 10 = 160.
            p = Math.Max(10, p * (S?.LiveDonoPct ?? 100) / 100 / 10 * 10);
            // The money arrives when the donation is rolled, before its banner appears.
            Wallet.Money += p;
            earned += p;
            Stats.Add("stream.donated", p);
            // Line is used only for its varied text; its emoji pick is discarded.
            donos.Enqueue(new Dono { User = UserName(), Amount = p, Text = Line(DonoText).Text });
            for (int i = 0; i < 12; i++) SpawnHeart();
        }

        static void Queue(float delay, Msg m)
        {
            // Delays are relative here; the queue stores the absolute due time.
            queued.Add((Ui.Ui.Time + delay, m));
        }

        static void Post(Msg m)
        {
            // The delete command consumes itself and never appears in chat.
            if (m.User == "__delete__")
            {
                // The badge check spares moderator lines; if the spammer's line has already
                // scrolled out of the nine kept, nothing is marked.
                var hit = chat.LastOrDefault(c => c.User == m.Text && c.Badge == null);
                if (hit != null) hit.Deleted = true;
                return;
            }
            // Messages built without a name get a fresh generated one.
            m.User = m.User ?? UserName();
            // Only colours with zero alpha are replaced, so explicit mod colours survive.
            if (m.Color.A == 0) m.Color = Palette[rnd.Next(Palette.Length)];
            // The fade and slide in Draw count from this moment, not from when the message was
            // queued.
            m.At = Ui.Ui.Time;
            chat.Add(m);
            // Only the nine newest stay.
            if (chat.Count > 9) chat.RemoveAt(0);
        }

        static void SpawnHeart()
        {
            // a handful reused far more than the rest - a stream's mascots
            string[] emo = { "heart", "heart", "pinkheart", "purpleheart", "blueheart", "yellowheart",
                "greenheart", "fire", "sparkles", "hundred" };
            // Spawns within a 60-unit band near the right edge at Y 870, living 2.2–3.6 s at a
            // size of 30–52; "heart" is listed twice so it comes up twice as often.
            hearts.Add(new Heart {
                X = Gfx.VW - 150 + (float)rnd.NextDouble() * 60,
                Y = 870,
                Born = Ui.Ui.Time, Life = 2.2f + (float)rnd.NextDouble() * 1.4f,
                Size = 30 + (float)rnd.NextDouble() * 22,
                Phase = (float)(rnd.NextDouble() * Math.PI * 2),
                Emo = emo[rnd.Next(emo.Length)]
            });
            // Past 60 the oldest is dropped, so bursts cannot pile up without limit.
            if (hearts.Count > 60) hearts.RemoveAt(0);
        }

        // ---- drawing --------------------------------------------------

        public static void Draw()
        {
            // Nothing is drawn unless the stream is live.
            if (!live) return;
            float now = Ui.Ui.Time;
            // Left edge and top of the header, in the virtual screen units Gfx uses.
            float l = 56, t = 130;

            // the header the player always recognises
            Gfx.Rect(l, t, 70, 30, new Col(230, 30, 40, 235));
            Gfx.TextMid(Loc.T("stream.live"), l + 35, t + 15, 0.30f, Theme.Text, Align.Center);
            Gfx.Rect(l + 74, t, 130, 30, new Col(0, 0, 0, 150));
            Ui.Icons.Draw("emo_eyes", l + 80, t + 4, 22);
            // The viewer count is truncated to a whole number for display.
            Gfx.TextMid(((int)viewers).ToString("N0"), l + 108, t + 15, 0.30f, Theme.Text, Align.Left);
            // Elapsed time since Start, shown as hours:minutes:seconds.
            TimeSpan e = TimeSpan.FromSeconds(now - startedAt);
            Gfx.Rect(l + 208, t, 100, 30, new Col(0, 0, 0, 150));
            Gfx.TextMid($"{(int)e.TotalHours:00}:{e.Minutes:00}:{e.Seconds:00}", l + 258, t + 15, 0.30f, new Col(235, 235, 230, 220), Align.Center);
            // Remaining time, clamped so it never shows negative.
            TimeSpan left = TimeSpan.FromSeconds(Math.Max(0, endsAt - now));
            Gfx.Text($"{Loc.T("stream.left")} {(int)left.TotalMinutes}:{left.Seconds:00}   {Key} - {Loc.T("stream.end")}",
                l, t + 38, 0.24f, new Col(220, 220, 220, 170));

            // newest message at the bottom, older ones drifting up and going out
            float y = 890;
            float width = 520;
            // Newest first, drawing upward from y 890 in 40-unit rows.
            for (int i = chat.Count - 1; i >= 0; i--)
            {
                Msg m = chat[i];
                float age = now - m.At;
                // Fades in over 0.25 s, holds, then fades out between 24 and 28 s of age; age 26
                // gives alpha 0.5.
                float a = age < 0.25f ? age / 0.25f : age > 24 ? Math.Max(0, 1 - (age - 24) / 4) : 1;
                // A fully faded message is skipped without using a row.
                if (a <= 0) continue;
                // Slides in from 30 units to the left during the same 0.25 s.
                float x = l - (1 - Math.Min(1, age / 0.25f)) * 30;
                Gfx.Rect(x - 8, y - 4, width, 34, new Col(0, 0, 0, (int)(110 * a)));
                float cx = x;
                if (m.Badge != null)
                {
                    // Badge width is its text plus 12 of padding; the name starts 6 units after
                    // it.
                    float bw = Gfx.TextWidth(m.Badge, 0.22f) + 12;
                    Gfx.Rect(cx, y + 3, bw, 22, new Col(0, 170, 90).Fade(a));
                    Gfx.TextMid(m.Badge, cx + bw / 2, y + 14, 0.22f, Theme.Text.Fade(a), Align.Center);
                    cx += bw + 6;
                }
                string name = m.User + ":";
                Gfx.Text(name, cx, y, 0.30f, m.Color.Fade(a));
                // The message text starts 8 units after the name's measured width.
                float tx = cx + Gfx.TextWidth(name, 0.30f) + 8;
                // A deleted message shows a localised placeholder in grey and loses its icon.
                string s = m.Deleted ? Loc.T("stream.deleted") : (m.Text ?? "");
                bool emoji = m.Emo != null && !m.Deleted;
                // Text is trimmed to the room left in the row, reserving 44 units when an icon
                // follows and 14 otherwise.
                string shown = Gfx.Fit(s, width - (tx - x) - (emoji ? 44 : 14), 0.30f);
                Gfx.Text(shown, tx, y, 0.30f, (m.Deleted ? new Col(150, 150, 150) : new Col(240, 240, 240)).Fade(a));
                if (emoji)
                    Ui.Icons.Draw("emo_" + m.Emo, tx + Gfx.TextWidth(shown, 0.30f) + 6, y + 1, 26, a);
                y -= 40;
            }

            // hearts rising the way Twitch ones do
            foreach (var h in hearts)
            {
                // Progress from 0 to 1 over the heart's lifetime.
                float k = (now - h.Born) / h.Life;
                // Sways ±22 units on a sine running about one cycle per lifetime, offset by Phase.
                float x = h.X + (float)Math.Sin(h.Phase + k * 6) * 22;
                // Rises 420 units over its life.
                float yy = h.Y - k * 420;
                // Grows from half size to full during the first 15%.
                float b = h.Size * (k < 0.15f ? 0.5f + (k / 0.15f) * 0.5f : 1);
                // Fades out over the final 30%.
                Ui.Icons.Draw("emo_" + h.Emo, x - b / 2, yy - b / 2, b, k > 0.7f ? (1 - k) / 0.3f : 1);
            }

            if (dono != null)
            {
                float age = now - dono.At;
                // Fades in over 0.3 s and out from 4.3 s to 5 s, matching the five-second lifetime
                // in Tick; age 4.65 gives 0.5.
                float a = age < 0.3f ? age / 0.3f : age > 4.3f ? Math.Max(0, (5 - age) / 0.7f) : 1;
                // Pops from 85% to full size while it fades in.
                float scale = age < 0.3f ? 0.85f + age / 0.3f * 0.15f : 1;
                string top = string.Format(Loc.T("stream.dono"), dono.User, dono.Amount.ToString("N0"));
                // Width fits the longer of the two lines plus 120 for the icons and padding; the
                // panel is centred on screen.
                float w = Math.Max(Gfx.TextWidth(top, 0.5f * scale), Gfx.TextWidth(dono.Text, 0.34f)) + 120;
                float x = (Gfx.VW - w) / 2, panelY = 150;
                Gfx.Rect(x, panelY, w, 96, new Col(20, 16, 30, (int)(215 * a)));
                Gfx.Rect(x, panelY + 92, w, 4, new Col(145, 70, 255, (int)(255 * a)));
                Gfx.Text(top, Gfx.VW / 2, panelY + 12, 0.5f * scale, new Col(255, 215, 80).Fade(a), Align.Center, 4);
                Gfx.Text(dono.Text, Gfx.VW / 2, panelY + 56, 0.34f, new Col(240, 240, 240).Fade(a), Align.Center);
                Ui.Icons.Draw("emo_money", x + 18, panelY + 22, 52, a);
                Ui.Icons.Draw("emo_money", x + w - 70, panelY + 22, 52, a);
            }
        }

        // ---- naming and phrasing --------------------------------------

        static string UserName()
        {
            // Tries up to eight candidates to avoid the last 20 names; the eighth is taken even if
            // it repeats.
            for (int tries = 0; ; tries++)
            {
                string cand;
                // In Russian, 35% use a native name, half of those with a number from 10 to 98.
                if (Loc.IsRussian && rnd.Next(100) < 35)
                    cand = NickRu[rnd.Next(NickRu.Length)] + (rnd.Next(2) == 0 ? "" : rnd.Next(10, 99).ToString());
                else
                {
                    string a = NickA[rnd.Next(NickA.Length)], b = NickB[rnd.Next(NickB.Length)];
                    // One in three is camel case such as "NeonFox", otherwise "neon_fox"; either
                    // gets a NickC suffix.
                    cand = (rnd.Next(3) == 0 ? char.ToUpper(a[0]) + a.Substring(1) + char.ToUpper(b[0]) + b.Substring(1)
                        : a + "_" + b) + NickC[rnd.Next(NickC.Length)];
                }
                // Every returned name is remembered, repeats included.
                if (!recentNicks.Contains(cand) || tries > 6) { Remember(recentNicks, cand, 20); return cand; }
            }
        }

        /// <summary>
        /// Bounded memory: enqueue, then drop the oldest past keep.
        /// </summary>
        static void Remember(Queue<string> q, string s, int keep)
        {
            q.Enqueue(s);
            while (q.Count > keep) q.Dequeue();
        }

        // People do not repeat themselves word for word. Mutate the line a bit
        // and prefer something you have not just seen roll by.
        static readonly Queue<string> recent = new Queue<string>();
        /// <summary>
        /// The last 20 generated names, checked by UserName.
        /// </summary>
        static readonly Queue<string> recentNicks = new Queue<string>();

        /// <summary>
        /// Up to 12 draws look for a line not among the last 40 used; failing that, the final draw
        /// stands. The base text is remembered before it is altered.
        /// </summary>
        static Msg Line((string En, string Ru, string Emo)[] pool)
        {
            string t = null; string emo = null;
            for (int tries = 0; tries < 12; tries++)
            {
                var l = pool[rnd.Next(pool.Length)];
                t = Loc.IsRussian ? l.Ru : l.En; emo = l.Emo;
                if (!recent.Contains(t)) break;
            }
            Remember(recent, t, 40);

            // 25% lower case, 7% upper case, otherwise as written.
            int style = rnd.Next(100);
            if (style < 25) t = t.ToLower();
            else if (style < 32) t = t.ToUpper();
            // Then separate chances: stretch 18%, two or three exclamation marks 15%, and a prefix
            // tag 10% or else a tail in 10% of the remaining cases.
            if (rnd.Next(100) < 18) t = Stretch(t);
            if (rnd.Next(100) < 15) t += rnd.Next(2) == 0 ? "!!" : "!!!";
            if (rnd.Next(100) < 10) t = (Loc.IsRussian ? Tags.Ru : Tags.En)[rnd.Next((Loc.IsRussian ? Tags.Ru : Tags.En).Length)] + t;
            else if (rnd.Next(100) < 10) t += (Loc.IsRussian ? Tails.Ru : Tails.En)[rnd.Next((Loc.IsRussian ? Tails.Ru : Tails.En).Length)];
            // sometimes drop the emoji or swap in a random reaction
            int mr = rnd.Next(100);
            // Emoji: 15% dropped, 25% swapped for a random Mood key, 60% kept.
            if (mr < 15) emo = null; else if (mr < 40) emo = Mood[rnd.Next(Mood.Length)];
            // Sloppy runs last, on the final text.
            return new Msg { Text = Sloppy(t), Emo = emo };
        }

        // People type fast and a lot of it is wrong: letters dropped, doubled,
        // swapped, or typed in English instead of Russian and left unfixed.
        static string Sloppy(string s)
        {
            // Strings under four characters come back untouched, which also keeps the index range
            // below valid.
            if (s.Length < 4) return s;
            int r = rnd.Next(100);
            // i falls in 1 to Length − 2, so s[i + 1] always exists.
            int i = 1 + rnd.Next(s.Length - 2);
            // 7% swap two adjacent letters, then 5% drop, 4% double, 3% strip spaces from short
            // strings and 5% transliterate in Russian; a failed letter check hands the roll on to
            // the next branch.
            if (r < 7 && char.IsLetter(s[i]) && char.IsLetter(s[i + 1])) s = s.Substring(0, i) + s[i + 1] + s[i] + s.Substring(i + 2);
            else if (r < 12 && char.IsLetter(s[i])) s = s.Remove(i, 1);
            else if (r < 16 && char.IsLetter(s[i])) s = s.Insert(i, s[i].ToString());
            else if (r < 19 && s.Length < 22) s = s.Replace(" ", "");
            else if (r < 24 && Loc.IsRussian) s = Translit(s);
            return s;
        }

        /// <summary>
        /// Maps Cyrillic letters to Latin by their position in a 33-letter alphabet and leaves
        /// every other character as it is.
        /// </summary>
        static string Translit(string s)
        {
            // One entry per letter in the same order; the empty entries make the hard and soft
            // signs vanish.
            string[] map = { "a", "b", "v", "g", "d", "e", "e", "zh", "z", "i", "y", "k", "l", "m", "n", "o", "p",
                             "r", "s", "t", "u", "f", "h", "c", "ch", "sh", "sch", "", "y", "", "e", "yu", "ya" };
            var sb = new System.Text.StringBuilder();
            foreach (char ch in s)
            {
                // Lookup is on the lower-case letter, and an upper-case source capitalises only
                // the first character of its mapping, so "Жека" becomes "Zheka".
                int i = "абвгдеёжзийклмнопрстуфхцчшщъыьэюя".IndexOf(char.ToLower(ch));
                if (i < 0) sb.Append(ch);
                else { string m = map[i]; sb.Append(char.IsUpper(ch) && m.Length > 0 ? char.ToUpper(m[0]) + m.Substring(1) : m); }
            }
            return sb.ToString();
        }

        // "scream" -> "screeeam"
        static string Stretch(string s)
        {
            // Finds the last vowel in either alphabet, y included; text with no vowel is returned
            // unchanged.
            int at = s.LastIndexOfAny("aeiouyAEIOUYаеёиоуыэюяАЕЁИОУЫЭЮЯ".ToCharArray());
            if (at < 0) return s;
            // Inserts two to four copies of that vowel before it: "no" becomes anything from
            // "nooo" to "nooooo".
            return s.Insert(at, new string(s[at], 2 + rnd.Next(3)));
        }
    }
}
