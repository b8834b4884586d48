// Stand-in of the script hook's model and weapon enums (not the real library): a plain list of
// the game's models, each valued by the one-at-a-time hash of its lower-cased name, and the model
// names the stand-in world knows them by.
namespace GTA
{
    /// <summary>
    /// Only a small part of the library's ped models is listed here, so a member the library's
    /// PedHash has may be missing, and a cast from another model's hash gives an unnamed value.
    /// </summary>
    public enum PedHash : uint
    {
        Bevhills01AFM = 0xBE086EFD, // a_f_m_bevhills_01
        Downtown01AFM = 0x654AD86E, // a_f_m_downtown_01
        Korean01AFM = 0xC925736C, // a_f_m_korean_01
        Business01AFY = 0x2799EFD8, // a_f_y_business_01
        Eastsa03AFY = 0x51C03FA4, // a_f_y_eastsa_03
        Genhot01AFY = 0x2F4AEC3E, // a_f_y_genhot_01
        Hipster02AFY = 0x97F5FE8D, // a_f_y_hipster_02
        Skater01AFY = 0x695FE666, // a_f_y_skater_01
        Soucent02AFY = 0x5A8EF9CF, // a_f_y_soucent_02
        Tourist01AFY = 0x563B8570, // a_f_y_tourist_01
        Tourist02AFY = 0x9123FB40, // a_f_y_tourist_02
        Vinewood01AFY = 0x19F41F65, // a_f_y_vinewood_01
        Vinewood04AFY = 0xFAE46146, // a_f_y_vinewood_04
        Beach01AFY = 0xC79F6928, // a_f_y_beach_01
        Fitness01AFY = 0x457C64FB, // a_f_y_fitness_01
        Fatwhite01AFM = 0x38BAD33B, // a_f_m_fatwhite_01
        Genstreet01AFO = 0x61C81C85, // a_f_o_genstreet_01
        Soucent01AFO = 0x3DFA1830, // a_f_o_soucent_01
        Acult01AMM = 0x5442C66B, // a_m_m_acult_01
        Bevhills01AMM = 0x54DBEE1F, // a_m_m_bevhills_01
        Bevhills02AMM = 0x3FB5C3D3, // a_m_m_bevhills_02
        Business01AMM = 0x7E6A64B7, // a_m_m_business_01
        Hillbilly01AMM = 0x6C9B2849, // a_m_m_hillbilly_01
        Hillbilly02AMM = 0x7B0E452F, // a_m_m_hillbilly_02
        Korean01AMM = 0x7739B35B, // a_m_m_korean_01
        Polynesian01AMM = 0xA9D9B69E, // a_m_m_polynesian_01
        Salton01AMM = 0x4F2E038A, // a_m_m_salton_01
        Salton02AMM = 0x60F4A717, // a_m_m_salton_02
        Tourist01AMM = 0xC89F0184, // a_m_m_tourist_01
        Farmer01AMM = 0x94562DD7, // a_m_m_farmer_01
        Fatlatin01AMM = 0x61D201B3, // a_m_m_fatlatin_01
        Genfat01AMM = 0x06DD569F, // a_m_m_genfat_01
        Skater01AMM = 0xD9D7588C, // a_m_m_skater_01
        Tramp01AMM = 0x1EC93FD0, // a_m_m_tramp_01
        Acult01AMO = 0x55446010, // a_m_o_acult_01
        Acult02AMO = 0x4BA14CCA, // a_m_o_acult_02
        Soucent01AMO = 0x2AD8921B, // a_m_o_soucent_01
        Tramp01AMO = 0x174D4245, // a_m_o_tramp_01
        Acult01AMY = 0xB564882B, // a_m_y_acult_01
        Acult02AMY = 0x80E59F2E, // a_m_y_acult_02
        Business01AMY = 0xC99F21C4, // a_m_y_business_01
        Business02AMY = 0xB3B3F5E6, // a_m_y_business_02
        Downtown01AMY = 0x2DADF4AA, // a_m_y_downtown_01
        Genstreet01AMY = 0x9877EF71, // a_m_y_genstreet_01
        Hipster01AMY = 0x2307A353, // a_m_y_hipster_01
        Hipster02AMY = 0x14D506EE, // a_m_y_hipster_02
        Latino01AMY = 0x132C1A8E, // a_m_y_latino_01
        Methhead01AMY = 0x696BE0A9, // a_m_y_methhead_01
        Mexthug01AMY = 0x3053E555, // a_m_y_mexthug_01
        Skater01AMY = 0xC1C46677, // a_m_y_skater_01
        Soucent02AMY = 0xACA3C8CA, // a_m_y_soucent_02
        Stbla02AMY = 0x98C7404F, // a_m_y_stbla_02
        Stwhi01AMY = 0x2418C430, // a_m_y_stwhi_01
        Vinewood01AMY = 0x4B64199D, // a_m_y_vinewood_01
        Beach01AMY = 0xD1FEB884, // a_m_y_beach_01
        Musclbeac01AMY = 0x4B652906, // a_m_y_musclbeac_01
        Runner01AMY = 0x25305EEE, // a_m_y_runner_01
        Gay01AMY = 0xD1CCE036, // a_m_y_gay_01
        Hiker01AMY = 0x50F73C0C, // a_m_y_hiker_01
        Ballas01GFY = 0x158C439C, // g_f_y_ballas_01
        Families01GFY = 0x4E0CE5D3, // g_f_y_families_01
        Lost01GFY = 0xFD5537DE, // g_f_y_lost_01
        Vagos01GFY = 0x5AA42C21, // g_f_y_vagos_01
        Armboss01GMM = 0xF1E823A2, // g_m_m_armboss_01
        Armgoon01GMM = 0xFDA94268, // g_m_m_armgoon_01
        Armlieut01GMM = 0xE7714013, // g_m_m_armlieut_01
        Chemwork01GMM = 0xF6157D8F, // g_m_m_chemwork_01
        Chiboss01GMM = 0xB9DD0300, // g_m_m_chiboss_01
        Chicold01GMM = 0x106D9A99, // g_m_m_chicold_01
        Chigoon01GMM = 0x7E4F763F, // g_m_m_chigoon_01
        Chigoon02GMM = 0xFF71F826, // g_m_m_chigoon_02
        Korboss01GMM = 0x352A026F, // g_m_m_korboss_01
        Mexboss01GMM = 0x5761F4AD, // g_m_m_mexboss_01
        Mexboss02GMM = 0x4914D813, // g_m_m_mexboss_02
        Armgoon02GMY = 0xC54E878A, // g_m_y_armgoon_02
        Azteca01GMY = 0x68709618, // g_m_y_azteca_01
        Ballaeast01GMY = 0xF42EE883, // g_m_y_ballaeast_01
        Ballaorig01GMY = 0x231AF63F, // g_m_y_ballaorig_01
        Ballasout01GMY = 0x23B88069, // g_m_y_ballasout_01
        Famca01GMY = 0xE83B93B7, // g_m_y_famca_01
        Famdnf01GMY = 0xDB729238, // g_m_y_famdnf_01
        Famfor01GMY = 0x84302B09, // g_m_y_famfor_01
        Korean01GMY = 0x247502A9, // g_m_y_korean_01
        Korean02GMY = 0x8FEDD989, // g_m_y_korean_02
        Korlieut01GMY = 0x7CCBE17A, // g_m_y_korlieut_01
        Lost01GMY = 0x4F46D607, // g_m_y_lost_01
        Lost02GMY = 0x3D843282, // g_m_y_lost_02
        Lost03GMY = 0x32B11CDC, // g_m_y_lost_03
        Mexgang01GMY = 0xBDDD5546, // g_m_y_mexgang_01
        Mexgoon01GMY = 0x26EF3426, // g_m_y_mexgoon_01
        Mexgoon02GMY = 0x31A3498E, // g_m_y_mexgoon_02
        Mexgoon03GMY = 0x964D12DC, // g_m_y_mexgoon_03
        Pologoon01GMY = 0x4F3FBA06, // g_m_y_pologoon_01
        Pologoon02GMY = 0xA2E86156, // g_m_y_pologoon_02
        Salvaboss01GMY = 0x905CE0CA, // g_m_y_salvaboss_01
        Salvagoon01GMY = 0x278C8CB7, // g_m_y_salvagoon_01
        Salvagoon02GMY = 0x3273A285, // g_m_y_salvagoon_02
        Salvagoon03GMY = 0x03B8C510, // g_m_y_salvagoon_03
        Strpunk01GMY = 0xFD1C49BB, // g_m_y_strpunk_01
        Strpunk02GMY = 0x0DA1EAC6, // g_m_y_strpunk_02
        Hooker01SFY = 0x028ABF95, // s_f_y_hooker_01
        Hooker02SFY = 0x14C3E407, // s_f_y_hooker_02
        Hooker03SFY = 0x031640AC, // s_f_y_hooker_03
        Cop01SFY = 0x15F8700D, // s_f_y_cop_01
        Sheriff01SFY = 0x4161D042, // s_f_y_sheriff_01
        Scrubs01SFY = 0xAB594AB6, // s_f_y_scrubs_01
        Ciasec01SMM = 0x625D6958, // s_m_m_ciasec_01
        Fibsec01SMM = 0x7B8B434B, // s_m_m_fibsec_01
        Marine01SMM = 0xF2DAA2ED, // s_m_m_marine_01
        Paramedic01SMM = 0xB353629E, // s_m_m_paramedic_01
        Security01SMM = 0xD768B228, // s_m_m_security_01
        Doctor01SMM = 0xD47303AC, // s_m_m_doctor_01
        Trucker01SMM = 0x59511A6C, // s_m_m_trucker_01
        Cop01SMY = 0x5E3DA4A4, // s_m_y_cop_01
        GarbageSMY = 0xEE75A00F, // s_m_y_garbage
        Marine01SMY = 0x65793043, // s_m_y_marine_01
        Marine03SMY = 0x72C0CAD2, // s_m_y_marine_03
        Sheriff01SMY = 0xB144F9B9, // s_m_y_sheriff_01
        Swat01SMY = 0x8D8F1B10, // s_m_y_swat_01
        Fireman01SMY = 0xB6B1EDA8, // s_m_y_fireman_01
        Dealer01SMY = 0xE497BBEF, // s_m_y_dealer_01
        Hwaycop01SMY = 0x739B1EF5, // s_m_y_hwaycop_01
        Ranger01SMY = 0xEF7135AE, // s_m_y_ranger_01
        Pilot01SMY = 0xAB300C07, // s_m_y_pilot_01
        Pilot01SMM = 0xE75B4B1C, // s_m_m_pilot_01
        Armymech01SMY = 0x62CC28E2, // s_m_y_armymech_01
        Blackops01SMY = 0xB3F3EE34, // s_m_y_blackops_01
        Xmech01SMY = 0x441405EC, // s_m_y_xmech_01
        Fibsec01UMY = 0x2016C8C5, // u_m_y_fibsec_01
        Hippie01UMY = 0xF041880B, // u_m_y_hippie_01
        Jesus01UMM = 0xCE2CB751, // u_m_m_jesus_01
        BikerchicUFY = 0xFA389D4F, // u_f_y_bikerchic
        Guido01UMY = 0xC6B49A2F, // u_m_y_guido_01
        TaphillbillyUMO = 0x9A1E5E52, // u_m_o_taphillbilly
        BallasogCutscene = 0xABEF0004, // csb_ballasog
        RampHicCutscene = 0x858C94B8, // csb_ramp_hic
        RampMexCutscene = 0xF64ED7D0, // csb_ramp_mex
        VagspeakCutscene = 0x48FF4CA9, // csb_vagspeak
        Clay = 0x6CCFE08A, // ig_clay
        Javi = 0xBD675E08, // ig_javi
        Terry = 0x67000B94, // ig_terry
        Lamardavis = 0x65B93076, // ig_lamardavis
        Stretch = 0x36984358, // ig_stretch
        RampGang = 0xE52E126C, // ig_ramp_gang
        LamardavisCutscene = 0x45463A0D, // cs_lamardavis
        Michael = 0x0D7114C9, // player_zero
        Franklin = 0x9B22DBAF, // player_one
        Trevor = 0x9B810FA2, // player_two
        FreemodeMale01 = 0x705E61F2, // mp_m_freemode_01
        FreemodeFemale01 = 0x9C9EFFD8, // mp_f_freemode_01
        Chop = 0x14EC17EA, // a_c_chop
        Deer = 0xD86B5A95, // a_c_deer
        Boar = 0xCE5FF074, // a_c_boar
        Cat01 = 0x573201B8, // a_c_cat_01
        Coyote = 0x644AC75E, // a_c_coyote
        Husky = 0x4E8F95A2, // a_c_husky
        Pug = 0x6D362854, // a_c_pug
        Rottweiler = 0x9563221D, // a_c_rottweiler
        Shepherd = 0x431FC24C, // a_c_shepherd
        Pigeon = 0x06A20728, // a_c_pigeon
        Rat = 0xC3B52966, // a_c_rat
    }

    /// <summary>
    /// Only a part of the library's vehicle models is listed here, with no name comments beside the
    /// members; the library's VehicleHash names far more models.
    /// </summary>
    public enum VehicleHash : uint
    {
        Blista = 0xEB70965F,
        Dilettante = 0xBC993509,
        Issi4 = 0x256E92BA,
        Issi5 = 0x5BA0FF1E,
        Issi6 = 0x49E25BA1,
        Panto = 0xE644E480,
        Prairie = 0xA988D3A2,
        Rhapsody = 0x322CF98F,
        Asea = 0x94204D89,
        Emperor = 0xD7278283,
        Emperor2 = 0x8FC3AADC,
        Fugitive = 0x71CB2FFB,
        Premier = 0x8FB66F9B,
        Primo = 0xBB6B404F,
        Regina = 0xFF22D208,
        Stanier = 0xA7EDE74D,
        Stretch = 0x8B13F083,
        Tailgater = 0xC3DDFDCE,
        Washington = 0x69F06B57,
        Baller = 0xCFCA3668,
        Baller2 = 0x08852855,
        Cavalcade = 0x779F23AA,
        Granger = 0x9628879C,
        Mesa = 0x36848602,
        Gresley = 0xA3FC0F4D,
        Dubsta = 0x462FE277,
        Patriot = 0xCFCFEB3B,
        Felon = 0xE8A8BDA8,
        Oracle = 0x506434F6,
        Zion = 0xBD1B39C3,
        Exemplar = 0xFFB15B5E,
        Buccaneer = 0xD756460C,
        Buccaneer2 = 0xC397F748,
        Chino = 0x14D69010,
        Chino2 = 0xAED64A63,
        Dominator = 0x04CE68AC,
        Dominator4 = 0xD6FB0F30,
        Dominator5 = 0xAE0A3D4F,
        Dominator6 = 0xB2E046FB,
        Dukes = 0x2B26F456,
        Faction = 0x81A9CDDF,
        Faction2 = 0x95466BDB,
        Impaler = 0x83070B62,
        Impaler2 = 0x3C26BD0C,
        Impaler3 = 0x8D45DF49,
        Impaler4 = 0x9804F4C7,
        Imperator = 0x1A861243,
        Imperator2 = 0x619C1B82,
        Imperator3 = 0xD2F77E37,
        Sabregt = 0x9B909C94,
        Slamvan4 = 0x8526E2F5,
        Slamvan5 = 0x163F8520,
        Slamvan6 = 0x67D52852,
        Tornado = 0x1BB290BC,
        Tornado3 = 0x690A4153,
        Vigero = 0xCEC6B9B7,
        Virgo = 0xE2504942,
        Voodoo = 0x779B4F2D,
        Voodoo2 = 0x1F3766E3,
        Ruiner = 0xF26CEFF9,
        Gauntlet = 0x94B395C5,
        Manana = 0x81634188,
        Peyote = 0x6D19CCBC,
        Zr380 = 0x20314B42,
        Zr3802 = 0xBE11EFC6,
        Zr3803 = 0xA7DCC35C,
        Deathbike = 0xFE5F0722,
        Ztype = 0x2D3BD401,
        Buffalo = 0xEDD516C6,
        Sultan = 0x39DA2754,
        Schafter2 = 0xB52B5113,
        Issi3 = 0x378236E1,
        Banshee = 0xC1E908D2,
        Comet2 = 0xC1AE4D16,
        Elegy2 = 0xDE3D9D22,
        Jester = 0xB2A716A3,
        Feltzer2 = 0x8911B9F5,
        Adder = 0xB779A091,
        Zentorno = 0xAC5DF515,
        T20 = 0x6322B39A,
        Entityxf = 0xB2FE5CF9,
        Vacca = 0x142E0DC3,
        Infernus = 0x18F25AC7,
        Daemon = 0x77934CEE,
        Hexer = 0x11F76C14,
        Bati = 0xF9300CC5,
        Akuma = 0x63ABADE7,
        Faggio = 0x9229E4EB,
        Sanchez = 0x2EF89E46,
        Deathbike2 = 0x93F09558,
        Deathbike3 = 0xAE12C99C,
        Policeb = 0xFDEFAEC3,
        Bfinjection = 0x432AA566,
        Bodhi2 = 0xAA699BB6,
        Rebel = 0xB802DD46,
        Rebel2 = 0x8612B64B,
        Sadler = 0xDC434E51,
        Dune2 = 0x1FD824AF,
        Dune4 = 0xCEB28249,
        Dune5 = 0xED62BFA9,
        Bruiser = 0x27D79225,
        Bruiser2 = 0x9B065C9E,
        Bruiser3 = 0x8644331A,
        Brutus = 0x7F81A829,
        Brutus2 = 0x8F49AE28,
        Brutus3 = 0x798682A2,
        Cerberus = 0xD039510B,
        Cerberus2 = 0x287FA449,
        Cerberus3 = 0x71D3B6F0,
        Monster = 0xCD93A7DB,
        Monster3 = 0x669EB40A,
        Monster4 = 0x32174AFC,
        Monster5 = 0xD556917C,
        Scarab = 0xBBA2A2F7,
        Scarab2 = 0x5BEB3CE0,
        Scarab3 = 0xDD71BFEB,
        Trophytruck2 = 0xD876DBE2,
        Zhaba = 0x4C8DBA51,
        Monstrociti = 0x2FDA9E05,
        Rcbandito = 0xEEF345EC,
        Mixer = 0xD138A6BB,
        Tiptruck = 0x02E19879,
        Docktrailer = 0x806EFBEE,
        Tanker = 0xD46F4737,
        Tanker2 = 0x74998082,
        Trailerlogs = 0x782A236D,
        Trailers = 0xCBB2BE0E,
        Trailers2 = 0xA1DA3C91,
        Trailers3 = 0x8548036D,
        Trailers4 = 0xBE66F5AA,
        Tr4 = 0x7CAB34D0,
        Trflat = 0xAF62F6B2,
        Tvtrailer = 0x967620BE,
        Burrito = 0xAFBB2CA4,
        Gburrito = 0x97FA4F36,
        Speedo = 0xCFB3870C,
        Moonbeam = 0x1F52A43F,
        Boxville5 = 0x28AD20E1,
        Mule = 0x35ED670B,
        Pony = 0xF8DE29A8,
        Youga = 0x03E5F6B8,
        Taxi = 0xC703DB5F,
        Bus = 0xD577C962,
        Ambulance = 0x45D56ADA,
        Firetruk = 0x73920F8E,
        Police = 0x79FBB0C5,
        Police2 = 0x9F05F101,
        Police3 = 0x71FA16EA,
        Police4 = 0x8A63C7B9,
        Policet = 0x1B38E955,
        Pranger = 0x2C33B46E,
        Sheriff = 0x9BAA707C,
        Sheriff2 = 0x72935408,
        Fbi = 0x432EA949,
        Fbi2 = 0x9DC66994,
        Riot = 0xB822A1AA,
        Barracks = 0xCEEA3F4B,
        Rhino = 0x2EA68690,
        Crusader = 0x132D5A1A,
        Minitank = 0xB53C6C52,
        Hauler = 0x5A82F9AE,
        Hauler2 = 0x171C92C4,
        Packer = 0x21EEE87D,
        Phantom = 0x809AA4CB,
        Phantom2 = 0x9DAE1398,
        Phantom3 = 0x0A90ED5C,
        Benson = 0x7A61B330,
        Pounder = 0x7DE35E7D,
        Dinghy = 0x3D961290,
        Jetmax = 0x33581161,
        Seashark = 0xC2974024,
        Buzzard2 = 0x2C75F0DD,
        Frogger = 0x2C634FBD,
        Maverick = 0x9D0450CA,
        Polmav = 0x1517D4D9,
        Supervolito = 0x2A54C47D,
        Swift = 0xEBC24DF2,
        Volatus = 0x920016F1,
        Havok = 0x89BA59F5,
        Cuban800 = 0xD9927FE3,
        Dodo = 0xCA495705,
        Duster = 0x39D6779E,
        Mammatus = 0x97E55D11,
        Velum2 = 0x403820E8,
        Vestra = 0x4FF77E37,
        Luxor = 0x250B0C5E,
        Bmx = 0x43779C54,
        Cruiser = 0x1ABA13B5,
        Freight = 0x3D6AAA9B,
    }

    /// <summary>
    /// A small part of the library's weapons; most weapons and gadgets that the library's
    /// WeaponHash defines are absent here.
    /// </summary>
    public enum WeaponHash : uint
    {
        Unarmed = 0xA2719263, // weapon_unarmed
        Knife = 0x99B507EA, // weapon_knife
        Bat = 0x958A4A8F, // weapon_bat
        Machete = 0xDD5DF8D9, // weapon_machete
        Hatchet = 0xF9DCBF2D, // weapon_hatchet
        Pistol = 0x1B06D571, // weapon_pistol
        CombatPistol = 0x5EF9FEC4, // weapon_combatpistol
        Pistol50 = 0x99AEEB3B, // weapon_pistol50
        SNSPistol = 0xBFD21232, // weapon_snspistol
        HeavyPistol = 0xD205520E, // weapon_heavypistol
        VintagePistol = 0x083839C4, // weapon_vintagepistol
        Revolver = 0xC1B3C3D1, // weapon_revolver
        MachinePistol = 0xDB1AA450, // weapon_machinepistol
        MicroSMG = 0x13532244, // weapon_microsmg
        SMG = 0x2BE6766B, // weapon_smg
        AssaultSMG = 0xEFE7E2DF, // weapon_assaultsmg
        CombatPDW = 0x0A3D4D34, // weapon_combatpdw
        Gusenberg = 0x61012683, // weapon_gusenberg
        AssaultRifle = 0xBFEFFF6D, // weapon_assaultrifle
        CarbineRifle = 0x83BF0278, // weapon_carbinerifle
        CarbineRifleMk2 = 0xFAD1F1C9, // weapon_carbinerifle_mk2
        AdvancedRifle = 0xAF113F99, // weapon_advancedrifle
        SpecialCarbine = 0xC0A3098D, // weapon_specialcarbine
        BullpupRifle = 0x7F229F94, // weapon_bullpuprifle
        CompactRifle = 0x624FE830, // weapon_compactrifle
        MG = 0x9D07F764, // weapon_mg
        CombatMG = 0x7FD62962, // weapon_combatmg
        PumpShotgun = 0x1D073A89, // weapon_pumpshotgun
        SawnOffShotgun = 0x7846A318, // weapon_sawnoffshotgun
        AssaultShotgun = 0xE284C527, // weapon_assaultshotgun
        DoubleBarrelShotgun = 0xEF951FBB, // weapon_dbshotgun
        SniperRifle = 0x05FC3C11, // weapon_sniperrifle
        Grenade = 0x93E220BD, // weapon_grenade
        Molotov = 0x24B17070, // weapon_molotov
        GrenadeLauncher = 0xA284510B, // weapon_grenadelauncher
        RPG = 0xB1CA77B1, // weapon_rpg
        FireExtinguisher = 0x060EC506, // weapon_fireextinguisher
        PetrolCan = 0x34A67B97, // weapon_petrolcan
        Parachute = 0xFBAB5776, // gadget_parachute
    }

    internal static partial class Models
    {
        /// <summary>
        /// A table of the stub itself with no counterpart in the library, listed in the same order
        /// as the members of PedHash above.
        /// </summary>
        internal static readonly string[] PedNames =
        {
            "a_f_m_bevhills_01", "a_f_m_downtown_01", "a_f_m_korean_01", "a_f_y_business_01", "a_f_y_eastsa_03", "a_f_y_genhot_01",
            "a_f_y_hipster_02", "a_f_y_skater_01", "a_f_y_soucent_02", "a_f_y_tourist_01", "a_f_y_tourist_02", "a_f_y_vinewood_01",
            "a_f_y_vinewood_04", "a_f_y_beach_01", "a_f_y_fitness_01", "a_f_m_fatwhite_01", "a_f_o_genstreet_01", "a_f_o_soucent_01",
            "a_m_m_acult_01", "a_m_m_bevhills_01", "a_m_m_bevhills_02", "a_m_m_business_01", "a_m_m_hillbilly_01", "a_m_m_hillbilly_02",
            "a_m_m_korean_01", "a_m_m_polynesian_01", "a_m_m_salton_01", "a_m_m_salton_02", "a_m_m_tourist_01", "a_m_m_farmer_01",
            "a_m_m_fatlatin_01", "a_m_m_genfat_01", "a_m_m_skater_01", "a_m_m_tramp_01", "a_m_o_acult_01", "a_m_o_acult_02",
            "a_m_o_soucent_01", "a_m_o_tramp_01", "a_m_y_acult_01", "a_m_y_acult_02", "a_m_y_business_01", "a_m_y_business_02",
            "a_m_y_downtown_01", "a_m_y_genstreet_01", "a_m_y_hipster_01", "a_m_y_hipster_02", "a_m_y_latino_01", "a_m_y_methhead_01",
            "a_m_y_mexthug_01", "a_m_y_skater_01", "a_m_y_soucent_02", "a_m_y_stbla_02", "a_m_y_stwhi_01", "a_m_y_vinewood_01",
            "a_m_y_beach_01", "a_m_y_musclbeac_01", "a_m_y_runner_01", "a_m_y_gay_01", "a_m_y_hiker_01", "g_f_y_ballas_01",
            "g_f_y_families_01", "g_f_y_lost_01", "g_f_y_vagos_01", "g_m_m_armboss_01", "g_m_m_armgoon_01", "g_m_m_armlieut_01",
            "g_m_m_chemwork_01", "g_m_m_chiboss_01", "g_m_m_chicold_01", "g_m_m_chigoon_01", "g_m_m_chigoon_02", "g_m_m_korboss_01",
            "g_m_m_mexboss_01", "g_m_m_mexboss_02", "g_m_y_armgoon_02", "g_m_y_azteca_01", "g_m_y_ballaeast_01", "g_m_y_ballaorig_01",
            "g_m_y_ballasout_01", "g_m_y_famca_01", "g_m_y_famdnf_01", "g_m_y_famfor_01", "g_m_y_korean_01", "g_m_y_korean_02",
            "g_m_y_korlieut_01", "g_m_y_lost_01", "g_m_y_lost_02", "g_m_y_lost_03", "g_m_y_mexgang_01", "g_m_y_mexgoon_01",
            "g_m_y_mexgoon_02", "g_m_y_mexgoon_03", "g_m_y_pologoon_01", "g_m_y_pologoon_02", "g_m_y_salvaboss_01", "g_m_y_salvagoon_01",
            "g_m_y_salvagoon_02", "g_m_y_salvagoon_03", "g_m_y_strpunk_01", "g_m_y_strpunk_02", "s_f_y_hooker_01", "s_f_y_hooker_02",
            "s_f_y_hooker_03", "s_f_y_cop_01", "s_f_y_sheriff_01", "s_f_y_scrubs_01", "s_m_m_ciasec_01", "s_m_m_fibsec_01",
            "s_m_m_marine_01", "s_m_m_paramedic_01", "s_m_m_security_01", "s_m_m_doctor_01", "s_m_m_trucker_01", "s_m_y_cop_01",
            "s_m_y_garbage", "s_m_y_marine_01", "s_m_y_marine_03", "s_m_y_sheriff_01", "s_m_y_swat_01", "s_m_y_fireman_01",
            "s_m_y_dealer_01", "s_m_y_hwaycop_01", "s_m_y_ranger_01", "s_m_y_pilot_01", "s_m_m_pilot_01", "s_m_y_armymech_01",
            "s_m_y_blackops_01", "s_m_y_xmech_01", "u_m_y_fibsec_01", "u_m_y_hippie_01", "u_m_m_jesus_01", "u_f_y_bikerchic",
            "u_m_y_guido_01", "u_m_o_taphillbilly", "csb_ballasog", "csb_ramp_hic", "csb_ramp_mex", "csb_vagspeak",
            "ig_clay", "ig_javi", "ig_terry", "ig_lamardavis", "ig_stretch", "ig_ramp_gang",
            "cs_lamardavis", "player_zero", "player_one", "player_two", "mp_m_freemode_01", "mp_f_freemode_01",
            "a_c_chop", "a_c_deer", "a_c_boar", "a_c_cat_01", "a_c_coyote", "a_c_husky",
            "a_c_pug", "a_c_rottweiler", "a_c_shepherd", "a_c_pigeon", "a_c_rat",
        };

        /// <summary>The vehicles of the list above that came with the game's later updates (the DLC vehicles).</summary>
        internal static readonly string[] DlcVehicleNames =
        {
            "issi3", "issi4", "issi5", "issi6", "chino", "chino2", "buccaneer2", "faction", "faction2", "virgo", "voodoo",
            "dominator4", "dominator5", "dominator6", "impaler", "impaler2", "impaler3", "impaler4", "imperator", "imperator2",
            "imperator3", "slamvan4", "slamvan5", "slamvan6", "zr380", "zr3802", "zr3803", "deathbike", "deathbike2", "deathbike3",
            "jester", "zentorno", "t20", "dune4", "dune5", "bruiser", "bruiser2", "bruiser3", "brutus", "brutus2", "brutus3",
            "cerberus", "cerberus2", "cerberus3", "monster3", "monster4", "monster5", "scarab", "scarab2", "scarab3", "trophytruck2",
            "zhaba", "monstrociti", "rcbandito", "boxville5", "phantom2", "minitank", "swift", "volatus", "havok", "supervolito",
            "luxor", "velum2", "vestra",
        };

        /// <summary>
        /// A table of the stub itself, in the same order as VehicleHash above; each model's class
        /// is fixed in this table, whereas the library gets a model's class from the game.
        /// </summary>
        internal static readonly (string, VehicleClass)[] VehicleNames =
        {
            ("blista", VehicleClass.Compacts), ("dilettante", VehicleClass.Compacts), ("issi4", VehicleClass.Compacts), ("issi5", VehicleClass.Compacts),
            ("issi6", VehicleClass.Compacts), ("panto", VehicleClass.Compacts), ("prairie", VehicleClass.Compacts), ("rhapsody", VehicleClass.Compacts),
            ("asea", VehicleClass.Sedans), ("emperor", VehicleClass.Sedans), ("emperor2", VehicleClass.Sedans), ("fugitive", VehicleClass.Sedans),
            ("premier", VehicleClass.Sedans), ("primo", VehicleClass.Sedans), ("regina", VehicleClass.Sedans), ("stanier", VehicleClass.Sedans),
            ("stretch", VehicleClass.Sedans), ("tailgater", VehicleClass.Sedans), ("washington", VehicleClass.Sedans), ("baller", VehicleClass.SUVs),
            ("baller2", VehicleClass.SUVs), ("cavalcade", VehicleClass.SUVs), ("granger", VehicleClass.SUVs), ("mesa", VehicleClass.SUVs),
            ("gresley", VehicleClass.SUVs), ("dubsta", VehicleClass.SUVs), ("patriot", VehicleClass.SUVs), ("felon", VehicleClass.Coupes),
            ("oracle", VehicleClass.Coupes), ("zion", VehicleClass.Coupes), ("exemplar", VehicleClass.Coupes), ("buccaneer", VehicleClass.Muscle),
            ("buccaneer2", VehicleClass.Muscle), ("chino", VehicleClass.Muscle), ("chino2", VehicleClass.Muscle), ("dominator", VehicleClass.Muscle),
            ("dominator4", VehicleClass.Muscle), ("dominator5", VehicleClass.Muscle), ("dominator6", VehicleClass.Muscle), ("dukes", VehicleClass.Muscle),
            ("faction", VehicleClass.Muscle), ("faction2", VehicleClass.Muscle), ("impaler", VehicleClass.Muscle), ("impaler2", VehicleClass.Muscle),
            ("impaler3", VehicleClass.Muscle), ("impaler4", VehicleClass.Muscle), ("imperator", VehicleClass.Muscle), ("imperator2", VehicleClass.Muscle),
            ("imperator3", VehicleClass.Muscle), ("sabregt", VehicleClass.Muscle), ("slamvan4", VehicleClass.Muscle), ("slamvan5", VehicleClass.Muscle),
            ("slamvan6", VehicleClass.Muscle), ("tornado", VehicleClass.Muscle), ("tornado3", VehicleClass.Muscle), ("vigero", VehicleClass.Muscle),
            ("virgo", VehicleClass.Muscle), ("voodoo", VehicleClass.Muscle), ("voodoo2", VehicleClass.Muscle), ("ruiner", VehicleClass.Muscle),
            ("gauntlet", VehicleClass.Muscle), ("manana", VehicleClass.SportsClassics), ("peyote", VehicleClass.SportsClassics), ("zr380", VehicleClass.SportsClassics),
            ("zr3802", VehicleClass.SportsClassics), ("zr3803", VehicleClass.SportsClassics), ("deathbike", VehicleClass.SportsClassics), ("ztype", VehicleClass.SportsClassics),
            ("buffalo", VehicleClass.Sports), ("sultan", VehicleClass.Sports), ("schafter2", VehicleClass.Sports), ("issi3", VehicleClass.Sports),
            ("banshee", VehicleClass.Sports), ("comet2", VehicleClass.Sports), ("elegy2", VehicleClass.Sports), ("jester", VehicleClass.Sports),
            ("feltzer2", VehicleClass.Sports), ("adder", VehicleClass.Super), ("zentorno", VehicleClass.Super), ("t20", VehicleClass.Super),
            ("entityxf", VehicleClass.Super), ("vacca", VehicleClass.Super), ("infernus", VehicleClass.Super), ("daemon", VehicleClass.Motorcycles),
            ("hexer", VehicleClass.Motorcycles), ("bati", VehicleClass.Motorcycles), ("akuma", VehicleClass.Motorcycles), ("faggio", VehicleClass.Motorcycles),
            ("sanchez", VehicleClass.Motorcycles), ("deathbike2", VehicleClass.Motorcycles), ("deathbike3", VehicleClass.Motorcycles), ("policeb", VehicleClass.Motorcycles),
            ("bfinjection", VehicleClass.OffRoad), ("bodhi2", VehicleClass.OffRoad), ("rebel", VehicleClass.OffRoad), ("rebel2", VehicleClass.OffRoad),
            ("sadler", VehicleClass.OffRoad), ("dune2", VehicleClass.OffRoad), ("dune4", VehicleClass.OffRoad), ("dune5", VehicleClass.OffRoad),
            ("bruiser", VehicleClass.OffRoad), ("bruiser2", VehicleClass.OffRoad), ("bruiser3", VehicleClass.OffRoad), ("brutus", VehicleClass.OffRoad),
            ("brutus2", VehicleClass.OffRoad), ("brutus3", VehicleClass.OffRoad), ("cerberus", VehicleClass.OffRoad), ("cerberus2", VehicleClass.OffRoad),
            ("cerberus3", VehicleClass.OffRoad), ("monster", VehicleClass.OffRoad), ("monster3", VehicleClass.OffRoad), ("monster4", VehicleClass.OffRoad),
            ("monster5", VehicleClass.OffRoad), ("scarab", VehicleClass.OffRoad), ("scarab2", VehicleClass.OffRoad), ("scarab3", VehicleClass.OffRoad),
            ("trophytruck2", VehicleClass.OffRoad), ("zhaba", VehicleClass.OffRoad), ("monstrociti", VehicleClass.OffRoad), ("rcbandito", VehicleClass.OffRoad),
            ("mixer", VehicleClass.Industrial), ("tiptruck", VehicleClass.Industrial), ("docktrailer", VehicleClass.Utility), ("tanker", VehicleClass.Utility),
            ("tanker2", VehicleClass.Utility), ("trailerlogs", VehicleClass.Utility), ("trailers", VehicleClass.Utility), ("trailers2", VehicleClass.Utility),
            ("trailers3", VehicleClass.Utility), ("trailers4", VehicleClass.Utility), ("tr4", VehicleClass.Utility), ("trflat", VehicleClass.Utility),
            ("tvtrailer", VehicleClass.Utility), ("burrito", VehicleClass.Vans), ("gburrito", VehicleClass.Vans), ("speedo", VehicleClass.Vans),
            ("moonbeam", VehicleClass.Vans), ("boxville5", VehicleClass.Vans), ("mule", VehicleClass.Vans), ("pony", VehicleClass.Vans),
            ("youga", VehicleClass.Vans), ("taxi", VehicleClass.Service), ("bus", VehicleClass.Service), ("ambulance", VehicleClass.Emergency),
            ("firetruk", VehicleClass.Emergency), ("police", VehicleClass.Emergency), ("police2", VehicleClass.Emergency), ("police3", VehicleClass.Emergency),
            ("police4", VehicleClass.Emergency), ("policet", VehicleClass.Emergency), ("pranger", VehicleClass.Emergency), ("sheriff", VehicleClass.Emergency),
            ("sheriff2", VehicleClass.Emergency), ("fbi", VehicleClass.Emergency), ("fbi2", VehicleClass.Emergency), ("riot", VehicleClass.Emergency),
            ("barracks", VehicleClass.Military), ("rhino", VehicleClass.Military), ("crusader", VehicleClass.Military), ("minitank", VehicleClass.Military),
            ("hauler", VehicleClass.Commercial), ("hauler2", VehicleClass.Commercial), ("packer", VehicleClass.Commercial), ("phantom", VehicleClass.Commercial),
            ("phantom2", VehicleClass.Commercial), ("phantom3", VehicleClass.Commercial), ("benson", VehicleClass.Commercial), ("pounder", VehicleClass.Commercial),
            ("dinghy", VehicleClass.Boats), ("jetmax", VehicleClass.Boats), ("seashark", VehicleClass.Boats), ("buzzard2", VehicleClass.Helicopters),
            ("frogger", VehicleClass.Helicopters), ("maverick", VehicleClass.Helicopters), ("polmav", VehicleClass.Helicopters), ("supervolito", VehicleClass.Helicopters),
            ("swift", VehicleClass.Helicopters), ("volatus", VehicleClass.Helicopters), ("havok", VehicleClass.Helicopters), ("cuban800", VehicleClass.Planes),
            ("dodo", VehicleClass.Planes), ("duster", VehicleClass.Planes), ("mammatus", VehicleClass.Planes), ("velum2", VehicleClass.Planes),
            ("vestra", VehicleClass.Planes), ("luxor", VehicleClass.Planes), ("bmx", VehicleClass.Cycles), ("cruiser", VehicleClass.Cycles),
            ("freight", VehicleClass.Trains),
        };
    }
}
