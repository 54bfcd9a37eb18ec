/*
 * Keeps the catalog of placeable decorations. It starts from a built-in list of Decor entries and
 * grows at runtime with poster presets, imported images and items found in the loaded game data.
 * It also builds the meshes, materials and preview icons that represent these entries. The
 * constructor fixes the built-in order, and Initialize creates the palette materials, legacy
 * meshes and preset prints and registers the entries by id. BindGameModels later scans the asset
 * database and loaded Item_Object instances and appends new entries sorted by id, while
 * ImportPoster and LoadPosters add image posters kept in hash-named folders under the BepInEx
 * config directory, with crops stored beside them as JSON. Lookups go through byID and
 * sourceItems, paging and search through Visible and RenderNext, and Dispose destroys the meshes,
 * icons and materials the catalog holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using UnityEngine;
namespace Safehouse
{
    /// <summary>
    /// Implements IDisposable because it creates Unity meshes, textures and materials, which
    /// garbage collection does not release; whoever owns the catalog has to call Dispose when it is
    /// dropped.
    /// </summary>
    internal sealed class Catalog : IDisposable
    {
        /// <summary>
        /// Sixteen hex colour codes. Initialize parses each one, with a leading '#' added, into the
        /// palette material of the same index. The byte palette index stored per triangle in each
        /// embedded .meshbin model selects one of these, so those indices have to stay within 0–15.
        /// </summary>
        private static readonly string[] colors = { "133e36", "24634d", "378466", "b53338", "eb4c42", "d6a24d", "ffda77", "5a3930", "292e36", "a8d8e5", "f0e5d6", "47838e", "b79259", "fff2b0", "eabbb0", "254452" };
        /// <summary>
        /// Number of catalog tiles per page. RenderNext uses it to decide which visible entries
        /// belong to the requested page; page 2 covers the visible entries counted 16 to 23 from
        /// zero.
        /// </summary>
        internal const int PageSize = 8;
        /// <summary>
        /// Master list in display order. Paging and search walk it front to back, and the
        /// constructor splices extra assets and poster presets onto its end. Append and
        /// ImportPoster grow it by swapping in a new array, so a reference taken earlier keeps the
        /// old contents. Some entries share one model name and differ only in id, labels or extra
        /// fields; the gift variants, for example, differ only by giftPalette.
        /// </summary>
        internal Decor[] items = new[]
        {
            new Decor("pine","Нарядная ёлка","Holiday pine",Mount.Floor,Shelf.Winter,null,null,false,"ChristmasTree",false,1.68f,false),
            new Decor("gift","Подарок с бантом","Wrapped present",Mount.Floor,Shelf.Winter,null,null,false,"Present_01",false,0.58f,false),
            new Decor("gift_blue","Подарок · синий и серебро","Gift · blue and silver",Mount.Floor,Shelf.Winter,null,null,false,"Present_01",false,0f,false){giftPalette=1},
            new Decor("gift_purple","Подарок · фиолетовый и золото","Gift · purple and gold",Mount.Floor,Shelf.Winter,null,null,false,"Present_01",false,0f,false){giftPalette=2},
            new Decor("gift_pine","Подарок · хвоя и крем","Gift · pine and cream",Mount.Floor,Shelf.Winter,null,null,false,"Present_01",false,0f,false){giftPalette=3},
            new Decor("lantern","Станционный фонарь","Station lantern",Mount.Floor,Shelf.Winter,null,null,false,null,false,0.6707019f,false),
            new Decor("candles","Восковые свечи","Wax candles",Mount.Floor,Shelf.Winter,null,"Rho_Candle_Beige_03",false,null,false,0.56f,false),
            new Decor("wreath","Хвойный венок","Pine wreath",Mount.Wall,Shelf.Winter,null,null,false,null,false,0.8887502f,false),
            new Decor("lights","Цветная гирлянда","String lights",Mount.Wall,Shelf.Winter,null,null,false,"L_HolidayLights",false,1.62142f,false),
            new Decor("snowflake","Ледяная снежинка","Ice crystal",Mount.Wall,Shelf.Winter,null,null,false,null,false,0.72f,false),
            new Decor("bauble","Подвесной шар","Hanging bauble",Mount.Ceiling,Shelf.Winter,null,null,false,"Ornament",false,0.5541f,false),
            new Decor("cocoa","Кружка какао","Hot cocoa",Mount.Floor,Shelf.Table,"Item_Cocoa_Full","Item_Cocoa_Full",false,null,false,0.163833f,false),
            new Decor("milk","Пакет молока","Milk carton",Mount.Floor,Shelf.Table,"Item_Milk","Item_Milk",false,null,false,0.1965f,false),
            new Decor("cookie","Печенье","Cookie",Mount.Floor,Shelf.Table,"Item_Food_Cookie",null,true,null,false,0.112f,false),
            new Decor("mug","Пустая кружка","Empty cocoa mug",Mount.Floor,Shelf.Table,"Item_Cocoa_Empty","Item_Cocoa_Empty",false,null,false,0.163833f,false),
            new Decor("carton","Пустой пакет молока","Empty milk carton",Mount.Floor,Shelf.Table,"Item_Milk_Empty","Item_Milk_Empty",false,null,false,0.1965f,false),
            new Decor("bar","Батончик","Food bar",Mount.Floor,Shelf.Table,"Item_Food_Bar",null,true,null,false,0.172f,false),
            new Decor("fruit","Фрукт","Fruit",Mount.Floor,Shelf.Table,"Item_Food_Fruit","Item_fruit",false,null,false,0.1033962f,false),
            new Decor("cauldron","Котелок с конфетами","Candy cauldron",Mount.Floor,Shelf.Table,"Item_CandyCauldron","Item_candyCauldron",false,null,false,0.2639491f,false),
            new Decor("desk_lamp","Настольная лампа","Desk lamp",Mount.Floor,Shelf.Props,null,"Prop_DeskLamp_01",false,null,false,0.2464276f,false),
            new Decor("radio","Радио","Radio",Mount.Floor,Shelf.Props,"Item_Radio","Prop_Radio",false,"Prop_Radio",false,0.2426933f,false),
            new Decor("planter","Кашпо","Planter",Mount.Floor,Shelf.Props,null,"Prop_MediumPlantpot_01",false,null,false,0.228f,true),
            new Decor("pumpkin","Маленькая тыква","Small pumpkin",Mount.Floor,Shelf.Props,null,"Prop_PumpkinSmall_1",false,null,false,0.2026935f,false),
            new Decor("moonrock","Лунный камень","Moon rock",Mount.Floor,Shelf.Props,"Item_Trinket_MoonRock","Item_Trinket_MoonRock",false,null,false,0.1605939f,false),
            new Decor("candy_cane","Леденец-трость","Candy cane",Mount.Floor,Shelf.Props,"Item_Rebar_Holiday","Item_CandyCaneRebar",true,null,false,0.2226539f,false),
            new Decor("dining_table","Обеденный стол","Dining table",Mount.Floor,Shelf.Furniture,null,"Prop_DIningTable_01",false,"Prop_DiningTable_01",true,0f,false),
            new Decor("metal_table","Металлический стол","Metal table",Mount.Floor,Shelf.Furniture,null,"Prop_Table_Metal_01",false,"Prop_Table_Metal_01",true,0f,false),
            new Decor("chair","Стул","Chair",Mount.Floor,Shelf.Furniture,null,"Prop_Chair",false,"Prop_Chair_01",false,0f,false),
            new Decor("office_chair","Офисное кресло","Office chair",Mount.Floor,Shelf.Furniture,null,"Prop_OfficeChair_01",false,"Prop_OfficeChair_01",false,0f,false),
            new Decor("crate","Ящик","Crate",Mount.Floor,Shelf.Furniture,null,"Prop_Crate_Small_01",false,"Prop_Crate_Small_01",true,0f,false),
            new Decor("metal_crate","Металлический ящик","Metal crate",Mount.Floor,Shelf.Furniture,null,"Prop_Crate_Metal_Small_01",false,"Prop_Crate_Metal_Small_01",true,0f,false),
            new Decor("desktop","Настольный компьютер","Desktop computer",Mount.Floor,Shelf.Furniture,null,"Prop_Computer_Desktop_01",false,"Prop_Computer_Desktop_01",false,0f,false),
            new Decor("desk","Письменный стол","Office desk",Mount.Floor,Shelf.Furniture,null,"Prop_OfficeDesk_03",false,"Prop_OfficeDesk_03",true,0f,false),
            new Decor("can","Банка фасоли","Bean can",Mount.Floor,Shelf.Table,"Item_Beans","Item_Can",false,null,false,0f,false),
            new Decor("can_empty","Пустая жестянка","Empty tin can",Mount.Floor,Shelf.Table,"Item_Beans_Eaten","Item_Can_Empty",false,null,false,0f,false),
            new Decor("can_delta","Банка Дельта 0052","Delta 0052 can",Mount.Floor,Shelf.Table,"Item_Beans_Periphery",null,false,null,false,0f,false),
            new Decor("coffee_mug","Кофейная кружка","Coffee mug",Mount.Floor,Shelf.Table,null,"Prop_Mug_01",false,null,false,0f,false),
            new Decor("coffee_pot","Кофейник","Coffee pot",Mount.Floor,Shelf.Table,null,"Prop_CoffiePot_1",false,null,false,0f,false),
            new Decor("wine","Бутылка вина","Wine bottle",Mount.Floor,Shelf.Table,"Item_Wine",null,false,null,false,0f,false),
            new Decor("wine_empty","Пустая бутылка","Empty wine bottle",Mount.Floor,Shelf.Table,"Item_Wine_Empty",null,false,null,false,0f,false),
            new Decor("pot_empty","Пустой котелок","Empty cauldron",Mount.Floor,Shelf.Table,"Item_CandyCauldron_Empty","Item_CandyCauldron_Empty",false,null,false,0f,false),
            new Decor("tv_1","Телевизор 1","Television 1",Mount.Floor,Shelf.Furniture,null,"Prop_tv_01",false,null,false,0f,false),
            new Decor("tv_2","Телевизор 2","Television 2",Mount.Floor,Shelf.Furniture,null,"Prop_tv_02",false,null,false,0f,false),
            new Decor("tv_3","Телевизор 3","Television 3",Mount.Floor,Shelf.Furniture,null,"Prop_tv_03",false,null,false,0f,false),
            new Decor("tv_4","Телевизор 4","Television 4",Mount.Floor,Shelf.Furniture,null,"Prop_tv_04",false,null,false,0f,false),
            new Decor("tv_old","Старый телевизор","Old television",Mount.Floor,Shelf.Furniture,null,"Prop_Artifact_OldTV",false,null,false,0f,false),
            new Decor("wide_monitor","Широкий монитор","Wide monitor",Mount.Floor,Shelf.Furniture,null,"Prop_BankMonitor_Extrawide",false,null,false,0f,false),
            new Decor("small_plant_1","Малое растение 1","Small plant 1",Mount.Floor,Shelf.Plants,null,"Small_plant_01",false,null,false,0f,false),
            new Decor("small_plant_2","Малое растение 2","Small plant 2",Mount.Floor,Shelf.Plants,null,"Small_plant_02",false,null,false,0f,false),
            new Decor("small_plant_3","Малое растение 3","Small plant 3",Mount.Floor,Shelf.Plants,null,"Small_plant_03",false,null,false,0f,false),
            new Decor("small_plant_4","Малое растение 4","Small plant 4",Mount.Floor,Shelf.Plants,null,"Small_plant_04",false,null,false,0f,false),
            new Decor("medium_plant","Среднее растение","Medium plant",Mount.Floor,Shelf.Plants,null,"Medim__Plant_01",false,null,false,0f,false),
            new Decor("tall_plant_1","Высокое растение 1","Tall plant 1",Mount.Floor,Shelf.Plants,null,"Tall_plant_01",false,null,false,0f,false),
            new Decor("tall_plant_2","Высокое растение 2","Tall plant 2",Mount.Floor,Shelf.Plants,null,"Tall_plant_02",false,null,false,0f,false),
            new Decor("crossbow","Арбалет SB13","SB13 crossbow",Mount.Floor,Shelf.Weapons,"Item_Crossbow",null,false,null,false,0f,false),
            new Decor("handgun","Пистолет MD95","MD95 handgun",Mount.Floor,Shelf.Weapons,"Item_Handgun",null,false,null,false,0f,false),
            new Decor("flashgun","Зажигательный пистолет SP-10","SP-10 flashgun",Mount.Floor,Shelf.Weapons,"Item_Flashgun",null,false,null,false,0f,false),
            new Decor("flaregun","Ракетница","Flare gun",Mount.Floor,Shelf.Weapons,"Item_Flaregun","Item_Flaregun",false,null,false,0f,false),
            new Decor("machinegun","Пулемёт","Machine gun",Mount.Floor,Shelf.Weapons,"Item_Machinegun",null,false,null,false,0f,false),
            new Decor("cryogun","Криопушка","Cryo-gun",Mount.Floor,Shelf.Weapons,"Item_Cryogun","Item_icegun",false,null,false,0f,false),
            new Decor("cleaver","Тесак","Cleaver",Mount.Floor,Shelf.Weapons,"Item_Cleaver",null,false,null,false,0f,false),
            new Decor("rapier","Рапира","Rapier",Mount.Floor,Shelf.Weapons,"Item_Artifact_Rapier",null,false,null,false,0f,false),
            new Decor("scissors","Ножницы","Scissors",Mount.Floor,Shelf.Weapons,"Item_Artifact_Scissors","Low_rez_Scissors",false,null,false,0f,false),
            new Decor("hammer","Молоток","Hammer",Mount.Floor,Shelf.Weapons,"Item_Hammer","Item_Hammer",false,null,false,0f,false),
            new Decor("banhammer","Банхаммер","Ban hammer",Mount.Floor,Shelf.Weapons,"Item_BanHammer",null,false,null,false,0f,false),
            new Decor("wrench","Трубный ключ","Pipe wrench",Mount.Floor,Shelf.Weapons,"Item_Pipewrench",null,false,null,false,0f,false),
            new Decor("hammer_wrench","Молоток-ключ","Wrench hammer",Mount.Floor,Shelf.Weapons,"Item_Hammer_Cosmetic_Wrench",null,false,null,false,0f,false),
            new Decor("rebar","Арматура","Rebar",Mount.Floor,Shelf.Weapons,"Item_Rebar","Item_Rebar",false,null,false,0f,false),
            new Decor("bonespear","Костяное копьё","Bone spear",Mount.Floor,Shelf.Weapons,"Item_Rebar_Bone","Item_BoneSpear",false,null,false,0f,false),
            new Decor("rebar_blast","Разрывная арматура","Explosive rebar",Mount.Floor,Shelf.Weapons,"Item_Rebar_Explosive","Item_Rebar_Explosive",false,null,false,0f,false),
            new Decor("rebar_return","Возвратная арматура","Returning rebar",Mount.Floor,Shelf.Weapons,"Item_Artifact_Rebar_Return","Item_Artifact_ReturnRebar",false,null,false,0f,false),
            new Decor("rebar_rope","Арматура с верёвкой","Rope rebar",Mount.Floor,Shelf.Weapons,"Item_RebarRope","Item_Rebar_Rope",false,null,false,0f,false),
            new Decor("rebar_rope_winter","Праздничная арматура с верёвкой","Holiday rope rebar",Mount.Floor,Shelf.Weapons,"Item_RebarRope_Holiday","Item_Rebar_Rope_Holiday",false,null,false,0f,false),
            new Decor("piton_grenade","Граната с крюками","Piton grenade",Mount.Floor,Shelf.Weapons,"Item_Grenade_Piton",null,false,null,false,0f,false),
            new Decor("ammo","Патроны 10 мм","10 mm ammo",Mount.Floor,Shelf.Weapons,"Item_10mm_Ammo",null,false,null,false,0f,false),
            new Decor("flare_round","Сигнальный патрон","Flare round",Mount.Floor,Shelf.Weapons,"Item_Flaregun_Ammo","Item_Flare_Ammo",false,null,false,0f,false),
            new Decor("piton","Скальный крюк","Piton",Mount.Floor,Shelf.Weapons,"Item_Piton",null,false,null,false,0f,false),
            new Decor("bone_piton","Костяной крюк","Bone piton",Mount.Floor,Shelf.Weapons,"Item_Piton_Bone",null,false,null,false,0f,false),
            new Decor("auto_piton","Автоматический крюк","Auto-piton",Mount.Floor,Shelf.Weapons,"Item_AutoPiton",null,false,null,false,0f,false),
            new Decor("grapple","Захватный крюк","Grapple piton",Mount.Floor,Shelf.Weapons,"Item_GrapplePiton",null,false,null,false,0f,false),
            new Decor("winter_piton","Праздничный крюк","Holiday piton",Mount.Floor,Shelf.Weapons,"Item_Piton_Holiday",null,false,null,false,0f,false),
            new Decor("barnacle_hook","Крюк усоногого","Barnacle hook",Mount.Floor,Shelf.Weapons,"Item_BarnacleHook",null,false,null,false,0f,false),
            new Decor("hook_infinite","Вечный крюк усоногого","Infinite barnacle hook",Mount.Floor,Shelf.Weapons,"Item_BarnacleHook_Infinite",null,false,null,false,0f,false),
            new Decor("debug_handgun","Отладочный пистолет","Debug handgun",Mount.Floor,Shelf.Weapons,"Item_Handgun_Debug",null,false,null,false,0f,false),
            new Decor("rubble","Кусок щебня","Rubble",Mount.Floor,Shelf.Weapons,"Item_Rubble","Item_Brick",false,null,false,0f,false),
            new Decor("pot_1","Малый горшок","Small pot",Mount.Floor,Shelf.Plants,null,"SmallPlantPot_01",false,null,false,0f,true),
            new Decor("pot_2","Цветочный горшок","Flowerpot",Mount.Floor,Shelf.Plants,null,"Plant_pot",false,null,false,0f,true),
            new Decor("pot_3","Среднее кашпо","Medium planter",Mount.Floor,Shelf.Plants,null,"Prop_MediumPlantpot_02",false,null,false,0f,true),
            new Decor("pot_4","Высокий горшок","Tall pot",Mount.Floor,Shelf.Plants,null,"Prop_TallPlantpot_01",false,null,false,0f,true),
            new Decor("pot_5","Высокое кашпо","Tall planter",Mount.Floor,Shelf.Plants,null,"Prop_TallPlantpot_02",false,null,false,0f,true),
            new Decor("wall_garland","Настенная гирлянда","Draped wall lights",Mount.Wall,Shelf.Winter,null,"L_HolidayLights",false,null,false,0f,false),
            new Decor("sofa_1","Диван 1","Sofa 1",Mount.Floor,Shelf.Furniture,null,"Prop_Sofa_01",false,null,false,0f,false),
            new Decor("sofa_2","Диван 2","Sofa 2",Mount.Floor,Shelf.Furniture,null,"Prop_Sofa_02",false,null,false,0f,false),
            new Decor("sofa_3","Диван 3","Sofa 3",Mount.Floor,Shelf.Furniture,null,"Prop_Sofa_03",false,null,false,0f,false),
            new Decor("sofa_4","Диван 4","Sofa 4",Mount.Floor,Shelf.Furniture,null,"Prop_Sofa_04",false,null,false,0f,false),
            new Decor("sofa_5","Диван 5","Sofa 5",Mount.Floor,Shelf.Furniture,null,"Prop_Sofa_05",false,null,false,0f,false),
            new Decor("sofa_6","Диван 6","Sofa 6",Mount.Floor,Shelf.Furniture,null,"Prop_Sofa_06",false,null,false,0f,false),
            new Decor("sofa_7","Диван 7","Sofa 7",Mount.Floor,Shelf.Furniture,null,"Prop_Sofa_07",false,null,false,0f,false),
            new Decor("mattress_2","Матрас 2","Mattress 2",Mount.Floor,Shelf.Furniture,null,"Prop_Mattress_02",false,null,false,0f,false),
            new Decor("mattress_3","Матрас 3","Mattress 3",Mount.Floor,Shelf.Furniture,null,"Prop_Mattress_03",false,null,false,0f,false),
            new Decor("autumn_chair_2","Осенний стул 2","Autumn chair 2",Mount.Floor,Shelf.Furniture,null,"Prop_HaloweenChair2",false,null,false,0f,false),
            new Decor("autumn_chair_3","Осенний стул 3","Autumn chair 3",Mount.Floor,Shelf.Furniture,null,"Prop_HaloweenChair3",false,null,false,0f,false),
            new Decor("autumn_chair_4","Осенний стул 4","Autumn chair 4",Mount.Floor,Shelf.Furniture,null,"Prop_HaloweenChair4",false,null,false,0f,false),
            new Decor("wood_table","Низкий деревянный стол","Low wooden table",Mount.Floor,Shelf.Furniture,null,"Prop_Table_Wood_Short_01",false,null,true,0f,false),
            new Decor("writing_desk","Кабинетный стол","Writing desk",Mount.Floor,Shelf.Furniture,null,"Prop_OfficeDesk_04",false,null,true,0f,false),
            new Decor("swivel","Поворотное кресло","Swivel chair",Mount.Floor,Shelf.Furniture,null,"Prop_OfficeChair_02",false,null,false,0f,false),
            new Decor("cooler","Кулер для воды","Water cooler",Mount.Floor,Shelf.Furniture,null,"Prop_waterCooler",false,null,false,0f,false),
            new Decor("bookshelf_1","Книжный шкаф 1","Bookcase 1",Mount.Floor,Shelf.Storage,null,"Prop_Bookcase_01",false,null,true,0f,false),
            new Decor("bookshelf_2","Книжный шкаф 2","Bookcase 2",Mount.Floor,Shelf.Storage,null,"Prop_Bookcase_02",false,null,true,0f,false),
            new Decor("medium_books","Средний книжный шкаф","Medium bookcase",Mount.Floor,Shelf.Storage,null,"Prop_BookcaseMedium_02",false,null,true,0f,false),
            new Decor("large_books","Большой книжный шкаф","Large bookcase",Mount.Floor,Shelf.Storage,null,"Prop_BookcaseLarge_02",false,null,true,0f,false),
            new Decor("equipment_locker","Шкаф для снаряжения","Equipment locker",Mount.Floor,Shelf.Storage,null,"Prop_EquipmentLocker_01",false,null,true,0f,false),
            new Decor("ration_locker","Шкаф для пайков","Ration locker",Mount.Floor,Shelf.Storage,null,"Prop_RationLocker",false,null,true,0f,false),
            new Decor("small_crate_2","Малый грузовой ящик","Small cargo crate",Mount.Floor,Shelf.Storage,null,"Prop_Crate_Small_02",false,null,true,0f,false),
            new Decor("wide_crate","Широкий ящик","Wide crate",Mount.Floor,Shelf.Storage,null,"L_WideCrate_01",false,null,true,0f,false),
            new Decor("station_crate","Станционный ящик","Station crate",Mount.Floor,Shelf.Storage,null,"L_Crate_01",false,null,true,0f,false),
            new Decor("flare_crate","Ящик для ракет","Flare crate",Mount.Floor,Shelf.Storage,null,"Prop_FlareCrate_01",false,null,true,0f,false),
            new Decor("large_crate_1","Большой ящик 1","Large crate 1",Mount.Floor,Shelf.Storage,null,"Prop_Crate_Large_01",false,null,true,0f,false),
            new Decor("large_crate_2","Большой ящик 2","Large crate 2",Mount.Floor,Shelf.Storage,null,"Prop_Crate_Large_02",false,null,true,0f,false),
            new Decor("large_crate_3","Большой ящик 3","Large crate 3",Mount.Floor,Shelf.Storage,null,"Prop_Crate_Large_03",false,null,true,0f,false),
            new Decor("box_1","Картонная коробка 1","Cardboard box 1",Mount.Floor,Shelf.Storage,null,"Prop_Cardboard_Box_01",false,null,true,0f,false),
            new Decor("box_4","Картонная коробка 4","Cardboard box 4",Mount.Floor,Shelf.Storage,null,"Prop_Cardboard_Box_04",false,null,true,0f,false),
            new Decor("box_5","Картонная коробка 5","Cardboard box 5",Mount.Floor,Shelf.Storage,null,"Prop_Cardboard_Box_05",false,null,true,0f,false),
            new Decor("supply_crate_1","Ящик снабжения 1","Supply crate 1",Mount.Floor,Shelf.Storage,null,"Prop_ItemCrate_01",false,null,true,0f,false),
            new Decor("supply_crate_2","Ящик снабжения 2","Supply crate 2",Mount.Floor,Shelf.Storage,null,"Prop_ItemCrate_02",false,null,true,0f,false),
            new Decor("drum_1","Бочка 1","Barrel 1",Mount.Floor,Shelf.Storage,null,"Prop_Barrel_01",false,null,true,0f,false),
            new Decor("drum_2","Бочка 2","Barrel 2",Mount.Floor,Shelf.Storage,null,"Prop_Barrel_02",false,null,true,0f,false),
            new Decor("drum_3","Бочка 3","Barrel 3",Mount.Floor,Shelf.Storage,null,"Prop_Barrel_03",false,null,true,0f,false),
            new Decor("cabinet_grey1","Серая картотека 1","Grey file cabinet 1",Mount.Floor,Shelf.Storage,null,"Prop_FilingCabinet_Grey_01",false,null,true,0f,false),
            new Decor("cabinet_grey2","Серая картотека 2","Grey file cabinet 2",Mount.Floor,Shelf.Storage,null,"Prop_FilingCabinet_Grey_02",false,null,true,0f,false),
            new Decor("cabinet_grey3","Серая картотека 3","Grey file cabinet 3",Mount.Floor,Shelf.Storage,null,"Prop_FilingCabinet_Grey_03",false,null,true,0f,false),
            new Decor("cabinet_grey4","Серая картотека 4","Grey file cabinet 4",Mount.Floor,Shelf.Storage,null,"Prop_FilingCabinet_Grey_04",false,null,true,0f,false),
            new Decor("cabinet_red1","Красная картотека 1","Red file cabinet 1",Mount.Floor,Shelf.Storage,null,"Prop_FilingCabinet_Red_01",false,null,true,0f,false),
            new Decor("cabinet_red2","Красная картотека 2","Red file cabinet 2",Mount.Floor,Shelf.Storage,null,"Prop_FilingCabinet_Red_02",false,null,true,0f,false),
            new Decor("cabinet_red3","Красная картотека 3","Red file cabinet 3",Mount.Floor,Shelf.Storage,null,"Prop_FilingCabinet_Red_03",false,null,true,0f,false),
            new Decor("cabinet_red4","Красная картотека 4","Red file cabinet 4",Mount.Floor,Shelf.Storage,null,"Prop_FilingCabinet_Red_04",false,null,true,0f,false),
            new Decor("cabinet_yellow1","Жёлтая картотека 1","Yellow file cabinet 1",Mount.Floor,Shelf.Storage,null,"Prop_FilingCabinet_Yellow_01",false,null,true,0f,false),
            new Decor("cabinet_yellow2","Жёлтая картотека 2","Yellow file cabinet 2",Mount.Floor,Shelf.Storage,null,"Prop_FilingCabinet_Yellow_02",false,null,true,0f,false),
            new Decor("cabinet_yellow3","Жёлтая картотека 3","Yellow file cabinet 3",Mount.Floor,Shelf.Storage,null,"Prop_FilingCabinet_Yellow_03",false,null,true,0f,false),
            new Decor("cabinet_yellow4","Жёлтая картотека 4","Yellow file cabinet 4",Mount.Floor,Shelf.Storage,null,"Prop_FilingCabinet_Yellow_04",false,null,true,0f,false),
            new Decor("screen_panel","Экранная панель","Display panel",Mount.Wall,Shelf.Electronics,null,"Prop_ScreenPanel_01",false,null,false,0f,false),
            new Decor("bare_screen","Экран терминала","Terminal screen",Mount.Wall,Shelf.Electronics,null,"Prop_UpgradeConsole_OnlyScreen",false,null,false,0f,false),
            new Decor("console","Малая консоль","Small computer console",Mount.Floor,Shelf.Electronics,null,"Prop_ComputerConsole_Small",false,null,false,0f,false),
            new Decor("term_main","Терминал улучшений","Upgrade terminal",Mount.Floor,Shelf.Electronics,null,"Prop_UpgradeConsole_Main",false,null,false,0f,false),
            new Decor("atm","Банкомат","ATM",Mount.Floor,Shelf.Electronics,null,"Prop_ATM_01",false,null,false,0f,false),
            new Decor("projector","Проектор","Projector",Mount.Floor,Shelf.Electronics,null,"Prop_Projector",false,null,false,0f,false),
            new Decor("cassette_player","Кассетный плеер","Cassette player",Mount.Floor,Shelf.Electronics,null,"Prop_Cassette_Player",false,null,false,0f,false),
            new Decor("tapedeck","Кассетная дека","Tape deck",Mount.Floor,Shelf.Electronics,null,"Prop_TapeDeck",false,null,false,0f,false),
            new Decor("cam","Камера наблюдения","Security camera",Mount.Wall,Shelf.Electronics,null,"Prop_Camera",false,null,false,0f,false),
            new Decor("damaged_radio","Сломанное радио","Damaged radio",Mount.Floor,Shelf.Electronics,null,"Prop_Radio_Damaged",false,null,false,0f,false),
            new Decor("vendor","Торговый автомат","Vending machine",Mount.Floor,Shelf.Electronics,null,"Prop_VendingMachine_T2",false,null,false,0f,false),
            new Decor("rack_metal1x2_01","Стальная стойка 1","Metal rack 1",Mount.Floor,Shelf.Electronics,null,"Prop_ComputerRack_Metal_1x2_01",false,null,false,0f,false),
            new Decor("rack_metal1x2_02","Стальная стойка 2","Metal rack 2",Mount.Floor,Shelf.Electronics,null,"Prop_ComputerRack_Metal_1x2_02",false,null,false,0f,false),
            new Decor("rack_metal1x2_03","Стальная стойка 3","Metal rack 3",Mount.Floor,Shelf.Electronics,null,"Prop_ComputerRack_Metal_1x2_03",false,null,false,0f,false),
            new Decor("rack_metal2x2_01","Стальная стойка 4","Metal rack 4",Mount.Floor,Shelf.Electronics,null,"Prop_ComputerRack_Metal_2x2_01",false,null,false,0f,false),
            new Decor("rack_metal2x2_02","Стальная стойка 5","Metal rack 5",Mount.Floor,Shelf.Electronics,null,"Prop_ComputerRack_Metal_2x2_02",false,null,false,0f,false),
            new Decor("rack_red1x2_01","Красная стойка 1","Red rack 1",Mount.Floor,Shelf.Electronics,null,"Prop_ComputerRack_Red_1x2_01",false,null,false,0f,false),
            new Decor("rack_red1x2_02","Красная стойка 2","Red rack 2",Mount.Floor,Shelf.Electronics,null,"Prop_ComputerRack_Red_1x2_02",false,null,false,0f,false),
            new Decor("rack_red1x2_03","Красная стойка 3","Red rack 3",Mount.Floor,Shelf.Electronics,null,"Prop_ComputerRack_Red_1x2_03",false,null,false,0f,false),
            new Decor("rack_red2x2_01","Красная стойка 4","Red rack 4",Mount.Floor,Shelf.Electronics,null,"Prop_ComputerRack_Red_2x2_01",false,null,false,0f,false),
            new Decor("rack_red2x2_02","Красная стойка 5","Red rack 5",Mount.Floor,Shelf.Electronics,null,"Prop_ComputerRack_Red_2x2_02",false,null,false,0f,false),
            new Decor("rack_yellow1x2_02","Жёлтая стойка 1","Yellow rack 1",Mount.Floor,Shelf.Electronics,null,"Prop_ComputerRack_Yellow_1x2_02",false,null,false,0f,false),
            new Decor("rack_yellow1x2_03","Жёлтая стойка 2","Yellow rack 2",Mount.Floor,Shelf.Electronics,null,"Prop_ComputerRack_Yellow_1x2_03",false,null,false,0f,false),
            new Decor("rack_yellow2x2_01","Жёлтая стойка 3","Yellow rack 3",Mount.Floor,Shelf.Electronics,null,"Prop_ComputerRack_Yellow_2x2_01",false,null,false,0f,false),
            new Decor("rack_blue2x2_01","Синяя стойка 1","Blue rack 1",Mount.Floor,Shelf.Electronics,null,"Prop_ComputerRack_Blue_2x2_01",false,null,false,0f,false),
            new Decor("microscope","Микроскоп","Microscope",Mount.Floor,Shelf.Props,null,"Prop_Microscope_01",false,null,false,0f,false),
            new Decor("burner","Горелка Бунзена","Bunsen burner",Mount.Floor,Shelf.Props,null,"Prop_BunsenBurner_01",false,null,false,0f,false),
            new Decor("eraser","Мина (ластик)","Mine (eraser)",Mount.Floor,Shelf.Props,null,"Prop_Eraser_01",false,null,false,0f,false),
            new Decor("cassette","Кассета","Cassette tape",Mount.Floor,Shelf.Props,null,"Prop_TapeDeck_Tape",false,null,false,0f,false),
            new Decor("bowlingball","Шар для боулинга","Bowling ball",Mount.Floor,Shelf.Props,null,"Prop_BowlingBall",false,null,false,0f,false),
            new Decor("bowlingpin","Кегля","Bowling pin",Mount.Floor,Shelf.Props,null,"Prop_BowlingPin",false,null,false,0f,false),
            new Decor("science","Лабораторный прибор","Lab instrument",Mount.Floor,Shelf.Props,null,"Prop_SientificEquipment_01",false,null,false,0f,false),
            new Decor("book_1","Книга 1","Book 1",Mount.Floor,Shelf.Props,null,"Prop_Book_01",false,null,false,0f,false),
            new Decor("book_2","Книга 2","Book 2",Mount.Floor,Shelf.Props,null,"Prop_Book_02",false,null,false,0f,false),
            new Decor("book_3","Книга 3","Book 3",Mount.Floor,Shelf.Props,null,"Prop_Book_03",false,null,false,0f,false),
            new Decor("book_4","Книга 4","Book 4",Mount.Floor,Shelf.Props,null,"Prop_Book_04",false,null,false,0f,false),
            new Decor("calculator_1","Калькулятор 1","Calculator 1",Mount.Floor,Shelf.Props,null,"Prop_calculator_01",false,null,false,0f,false),
            new Decor("calculator_2","Калькулятор 2","Calculator 2",Mount.Floor,Shelf.Props,null,"Prop_calculator_02",false,null,false,0f,false),
            new Decor("brewer_1","Кофеварка 1","Coffee brewer 1",Mount.Floor,Shelf.Table,null,"Prop_Coffie_brew_1",false,null,false,0f,false),
            new Decor("brewer_2","Кофеварка 2","Coffee brewer 2",Mount.Floor,Shelf.Table,null,"Prop_Coffie_brew_2",false,null,false,0f,false),
            new Decor("brewer_3","Кофеварка 3","Coffee brewer 3",Mount.Floor,Shelf.Table,null,"Prop_Coffie_brew_3",false,null,false,0f,false),
            new Decor("pumpkin_big_1","Большая тыква 1","Large pumpkin 1",Mount.Floor,Shelf.Winter,null,"Prop_PumpkinLarge_1",false,null,false,0f,false),
            new Decor("pumpkin_big_2","Большая тыква 2","Large pumpkin 2",Mount.Floor,Shelf.Winter,null,"Prop_PumpkinLarge_2",false,null,false,0f,false),
            new Decor("pumpkin_big_3","Большая тыква 3","Large pumpkin 3",Mount.Floor,Shelf.Winter,null,"Prop_PumpkinLarge_3",false,null,false,0f,false),
            new Decor("pumpkin_big_4","Большая тыква 4","Large pumpkin 4",Mount.Floor,Shelf.Winter,null,"Prop_PumpkinLarge_4",false,null,false,0f,false),
            new Decor("pumpkin_mini_2","Малая тыква 2","Small pumpkin 2",Mount.Floor,Shelf.Winter,null,"Prop_PumpkinSmall_2",false,null,false,0f,false),
            new Decor("pumpkin_mini_3","Малая тыква 3","Small pumpkin 3",Mount.Floor,Shelf.Winter,null,"Prop_PumpkinSmall_3",false,null,false,0f,false),
            new Decor("pumpkin_mini_4","Малая тыква 4","Small pumpkin 4",Mount.Floor,Shelf.Winter,null,"Prop_PumpkinSmall_4",false,null,false,0f,false),
            new Decor("trinket_calmingbuddy","Успокаивающий смайлик","Calming Buddy",Mount.Floor,Shelf.Trinkets,"Item_Trinket_CalmingBuddy","Item_Trinket_CalmingBuddy",false,null,false,0f,false),
            new Decor("trinket_beta","Обучающая кассета","The Beta",Mount.Floor,Shelf.Trinkets,"Item_Trinket_Beta","Item_Trinket_Betamax",false,null,false,0f,false),
            new Decor("trinket_carabiner","Карабин","Carabiner",Mount.Floor,Shelf.Trinkets,"Item_Trinket_Carabiner","Item_Trinket_Carabiner",false,null,false,0f,false),
            new Decor("trinket_chalk","Мел для лазания","Climbing chalk",Mount.Floor,Shelf.Trinkets,"Item_Trinket_Chalk","Item_Trinket_Chalk",false,null,false,0f,false),
            new Decor("trinket_employeeid","Пропуск сотрудника","Employee ID",Mount.Floor,Shelf.Trinkets,"Item_Trinket_EmployeeID","Item_Trinket_EmployeeID",false,null,false,0f,false),
            new Decor("trinket_headlamp","Налобный фонарь","Headlamp",Mount.Floor,Shelf.Trinkets,"Item_Trinket_Headlamp","Item_Trinket_Headlamp",false,null,false,0f,false),
            new Decor("trinket_massdamper","Резной амулет","Mass damper",Mount.Floor,Shelf.Trinkets,"Item_Trinket_MassDamper","Item_Trinket_MassDamper",false,null,false,0f,false),
            new Decor("trinket_nugget","Золотой самородок","Gold nugget",Mount.Floor,Shelf.Trinkets,"Item_Trinket_Nugget","Item_Trinket_GoldNugget",false,null,false,0f,false),
            new Decor("trinket_photoofhome","Фотография дома","Photo of home",Mount.Floor,Shelf.Trinkets,"Item_Trinket_PhotoOfHome","Item_Trinket_Photo",false,null,false,0f,false),
            new Decor("trinket_bagupgrade","Большой рюкзак","Larger pack",Mount.Floor,Shelf.Trinkets,"Item_Trinket_BagUpgrade","Item_Trinket_BagUpgrade",false,null,false,0f,false),
            new Decor("trinket_pouch","Подсумок","Pouch",Mount.Floor,Shelf.Trinkets,"Item_Trinket_Pouch","Item_Trinket_Pouch",false,null,false,0f,false),
            new Decor("trinket_helmet","Каска","Helmet",Mount.Floor,Shelf.Trinkets,"Item_Trinket_Helmet","Item_Trinket_Helmet",false,null,false,0f,false),
            new Decor("trinket_climbingshoes","Скальные туфли","Climbing shoes",Mount.Floor,Shelf.Trinkets,"Item_Trinket_ClimbingShoes","Item_Trinket_ClimbingShoes",false,null,false,0f,false),
            new Decor("trinket_pulsepump","Импульсный насос","Pulse pump",Mount.Floor,Shelf.Trinkets,"Item_Trinket_PulsePump","Item_Trinket_PulsePump",false,null,false,0f,false),
            new Decor("trinket_rhoamulet","Амулет Ро","Rho amulet",Mount.Floor,Shelf.Trinkets,"Item_Trinket_RhoAmulet","Item_Tricket_RhoAmulet",false,null,false,0f,false),
            new Decor("alarm_red","Сигнальная сирена","Alarm siren",Mount.Wall,Shelf.Electronics,null,"Prop_Alarm_01",false,null,false,0f,false),
            new Decor("alarm_3","Настенный оповещатель","Wall alarm",Mount.Wall,Shelf.Electronics,null,"Prop_Alarm_03",false,null,false,0f,false),
            new Decor("keypad","Кодовая панель","Keypad",Mount.Wall,Shelf.Electronics,null,"Prop_Button_Keypad_01",false,null,false,0f,false),
            new Decor("yellow_button","Жёлтая кнопка","Yellow pushbutton",Mount.Wall,Shelf.Electronics,null,"Prop_Button_05_Yellow",false,null,false,0f,false),
            new Decor("lever_box","Рычажный пульт","Lever box",Mount.Wall,Shelf.Electronics,null,"Prop_LeverBox_01",false,null,false,0f,false),
            new Decor("lever_box_2","Рычажный пульт 2","Lever box 2",Mount.Wall,Shelf.Electronics,null,"Prop_LeverBox_02",false,null,false,0f,false),
            new Decor("handwheel","Маховик вентиля","Valve handwheel",Mount.Wall,Shelf.Electronics,null,"Prop_Valve_Handwheel_01",false,null,false,0f,false),
            new Decor("handwheel_2","Маховик вентиля 2","Valve handwheel 2",Mount.Wall,Shelf.Electronics,null,"Prop_Valve_Handwheel_02",false,null,false,0f,false),
            new Decor("vent_cover","Вентиляционная решётка","Vent grille",Mount.Wall,Shelf.Electronics,null,"Prop_VentCover_01",false,null,false,0f,false),
            new Decor("vent_cover_3","Широкая вентрешётка","Wide vent grille",Mount.Wall,Shelf.Electronics,null,"Prop_VentCover_03",false,null,false,0f,false),
            new Decor("fan2","Вентилятор","Fan",Mount.Wall,Shelf.Electronics,null,"Prop_Fan_02",false,null,false,0f,false),
            new Decor("fan3","Вентилятор 2","Fan 2",Mount.Wall,Shelf.Electronics,null,"Prop_Fan_03",false,null,false,0f,false),
            new Decor("wash","Химическая мойка","Chemical wash station",Mount.Floor,Shelf.Electronics,null,"Prop_ChemsWash_01",false,null,false,0f,false),
            new Decor("field_gen","Генератор поля","Field generator",Mount.Floor,Shelf.Electronics,null,"Prop_FieldGenerator_01",false,null,false,0f,false),
            new Decor("incubator","Инкубатор","Cell incubator",Mount.Floor,Shelf.Electronics,null,"Prop_cell_incubator",false,null,false,0f,false),
            new Decor("probe","Зонд","Probe",Mount.Floor,Shelf.Electronics,null,"Prop_Probe_01",false,null,false,0f,false),
            new Decor("refueler","Криозаправщик","Cryo refueler",Mount.Floor,Shelf.Electronics,null,"Prop_CryoRefueler",false,null,false,0f,false),
            new Decor("recycler","Переработчик","Recycler",Mount.Floor,Shelf.Electronics,null,"Prop_Recycler",false,null,false,0f,false),
            new Decor("depositor","Приёмник валюты","Currency deposit",Mount.Floor,Shelf.Electronics,null,"Prop_CurrencyDeposit",false,null,false,0f,false),
            new Decor("sec_system","Блок охраны","Security unit",Mount.Wall,Shelf.Electronics,null,"Prop_SecSystem_01",false,null,false,0f,false),
            new Decor("rack_yellow4","Жёлтая двойная стойка","Yellow double rack",Mount.Floor,Shelf.Electronics,null,"Prop_ComputerRack_Yellow_2x2_02",false,null,false,0f,false),
            new Decor("bandage","Бинт","Bandage",Mount.Floor,Shelf.Props,"Item_Bandage",null,false,null,false,0f,false),
            new Decor("inoculator","Инокулятор","Inoculator",Mount.Floor,Shelf.Props,"Item_Inoculator",null,false,null,false,0f,false),
            new Decor("injector","Инъектор","Injector",Mount.Floor,Shelf.Props,"Item_Injector",null,false,null,false,0f,false),
            new Decor("pills","Флакон таблеток","Pill bottle",Mount.Floor,Shelf.Props,"Item_Pillbottle",null,false,null,false,0f,false),
            new Decor("flashlight","Ручной фонарик","Handheld flashlight",Mount.Floor,Shelf.Props,"Item_Flashlight",null,false,null,false,0f,false),
            new Decor("powercell","Энергоячейка","Power cell",Mount.Floor,Shelf.Props,"Item_Powercell",null,false,null,false,0f,false),
            new Decor("scanner","Сканер","Entity scanner",Mount.Floor,Shelf.Props,"Item_EntityScanner",null,false,null,false,0f,false),
            new Decor("lost_disk","Потерянная дискета","Lost floppy disk",Mount.Floor,Shelf.Props,"Item_Floppy_Lost",null,false,null,false,0f,false),
            new Decor("disk_t1","Дискета T1","T1 disk",Mount.Floor,Shelf.Props,"Item_Floppy_T1",null,false,null,false,0f,false),
            new Decor("disk_t2","Дискета T2","T2 disk",Mount.Floor,Shelf.Props,"Item_Floppy_T2",null,false,null,false,0f,false),
            new Decor("disk_t3","Дискета T3","T3 disk",Mount.Floor,Shelf.Props,"Item_Floppy_T3",null,false,null,false,0f,false),
            new Decor("note","Записка","Note",Mount.Floor,Shelf.Props,"Item_Note_01",null,false,null,false,0f,false),
            new Decor("stained_note","Запятнанная записка","Stained note",Mount.Floor,Shelf.Props,"Item_Note_02_Bloody",null,false,null,false,0f,false),
            new Decor("loose_key","Ключ","Key",Mount.Floor,Shelf.Props,"Item_Other_Key_01",null,false,null,false,0f,false),
            new Decor("rope","Верёвка","Rope",Mount.Floor,Shelf.Props,"Item_Rope",null,false,null,false,0f,false),
            new Decor("rho_stone","Камень Ро","Rho stone",Mount.Floor,Shelf.Props,"Item_RhoStone",null,false,null,false,0f,false),
            new Decor("timepiece","Часы-артефакт","Timepiece",Mount.Floor,Shelf.Props,"Item_Artifact_Timepiece",null,false,null,false,0f,false),
            new Decor("translocator","Транслокатор","Translocator",Mount.Floor,Shelf.Props,"Item_Artifact_Translocator",null,false,null,false,0f,false),
            new Decor("artifact_remote","Пульт-артефакт","Artifact remote",Mount.Floor,Shelf.Props,"Item_Artifact_Remote",null,false,null,false,0f,false),
            new Decor("craft_cube","Куб-артефакт","Craft cube",Mount.Floor,Shelf.Props,"Item_Artifact_CraftCube",null,false,null,false,0f,false),
            new Decor("eva_glove","Перчатка ВКД","EVA glove",Mount.Floor,Shelf.Props,"Item_Artifact_EVAGlove",null,false,null,false,0f,false),
            new Decor("rho_milk","Молоко Ро","Rho milk",Mount.Floor,Shelf.Table,"Item_Milk_Rho",null,false,null,false,0f,false),
            new Decor("hazard_drum","Бочка с маркировкой","Marked barrel",Mount.Floor,Shelf.Storage,null,"Prop_Barrel_Explosive",false,null,false,0f,false),
            new Decor("plank","Доска","Wooden plank",Mount.Floor,Shelf.Props,null,"Prop_Plank_04",false,null,false,0f,false),
            new Decor("cell_loader","Стойка энергоячеек","Power cell loader",Mount.Floor,Shelf.Electronics,null,"Prop_Powercell_Loader_01",false,null,false,0f,false),
            new Decor("single_loader","Гнездо энергоячейки","Single cell loader",Mount.Floor,Shelf.Electronics,null,"Prop_Powercell_Loader_Single_01",false,null,false,0f,false),
            new Decor("arrow_left","Стрелка влево","Left arrow button",Mount.Wall,Shelf.Electronics,null,"Prop_Button_Arrow_Left",false,null,false,0f,false),
            new Decor("arrow_right","Стрелка вправо","Right arrow button",Mount.Wall,Shelf.Electronics,null,"Prop_Button_Arrow_Right",false,null,false,0f,false),
            new Decor("stand_light1","Переносной светильник 1","Portable light 1",Mount.Floor,Shelf.Electronics,null,"Prop_MovableLight_01",false,null,false,0f,false),
            new Decor("stand_light2","Переносной светильник 2","Portable light 2",Mount.Floor,Shelf.Electronics,null,"Prop_MovableLight_02",false,null,false,0f,false),
            new Decor("stand_light3","Переносной светильник 3","Portable light 3",Mount.Floor,Shelf.Electronics,null,"Prop_MovableLight_03",false,null,false,0f,false),
        };
        /// <summary>
        /// Maps ids to entries. Initialize fills it from items, discovery and imports add to it,
        /// and DiscoverTrinkets also stores alias ids that point at an entry registered under
        /// another id, so its count can exceed items.Length. Dictionary.Add throws on a repeated
        /// key, which is why every adding method checks ContainsKey or TryGetValue first.
        /// </summary>
        private readonly Dictionary<string, Decor> byID = new Dictionary<string, Decor>();
        /// <summary>
        /// One material per colour code, built in Initialize. Every legacy mesh submesh that uses
        /// that index shares it, and Dispose destroys it.
        /// </summary>
        private readonly Material[] palette = new Material[16];
        /// <summary>
        /// Disposed with the catalog. BindGameModels calls its FindFlame on every pass, before
        /// native.Bind.
        /// </summary>
        internal readonly EmitterArt lightArt = new EmitterArt();
        /// <summary>
        /// Owned by the catalog and released in Dispose; no other member shown here uses it.
        /// </summary>
        internal readonly FurnitureSurfaces surfaces = new FurnitureSurfaces();
        /// <summary>
        /// Case-insensitive map from a prefab name to the first entry that registered it through
        /// RememberSource; later entries with the same prefab do not replace it. DiscoverItem uses
        /// it to skip items that already have a row, AddTrinketItem uses it to reuse that row's id,
        /// and Get uses it to resolve wk_weapon_ and wk_item_ ids.
        /// </summary>
        private readonly Dictionary<string, Decor> sourceItems = new Dictionary<string, Decor>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Case-insensitive set of every scene object, scene mesh and prefab name that a registered
        /// entry refers to. AddSceneProp adds to it as its check and stops when a name is already
        /// present, so a model the catalog already lists is not offered again as a wk_prop_ row.
        /// </summary>
        private readonly HashSet<string> sceneNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Created on first need by ImportPoster, MakePreset or BindGameModels, whichever runs
        /// first, and disposed with the catalog.
        /// </summary>
        private GameVisuals native;
        /// <summary>
        /// The constructor only assembles the entry order and creates no meshes, materials or
        /// textures; Initialize does that later.
        /// </summary>
        internal Catalog()
        {
            // Additional entries are built locally so that the constructor can insert the poster
            // presets in front of the first one that PosterFrame.IsPoster accepts, instead of
            // simply appending them.
            var assets = new[]
            {
                new Decor("asset_prop_briefcase","Портфель","Briefcase",Mount.Floor,Shelf.Props,null,null,false,"Prop_Briefcase",false,0f,false),
                new Decor("asset_prop_astronauthelmet","Шлем космонавта","Astronaut helmet",Mount.Floor,Shelf.Props,null,null,false,"Prop_AstronautHelmet",false,0f,false),
                new Decor("asset_l_junk_pile_01","Куча старых деталей 1","Scrap pile 1",Mount.Floor,Shelf.Props,null,"L_Junk_pile_01",false,null,false,0f,false),
                new Decor("asset_l_junk_pile_02","Куча старых деталей 2","Scrap pile 2",Mount.Floor,Shelf.Props,null,"L_Junk_pile_02",false,null,false,0f,false),
                new Decor("asset_l_buttonstand_01","Стойка для кнопки","Button stand",Mount.Floor,Shelf.Props,null,"L_ButtonStand_01",false,null,false,0f,false),
                new Decor("asset_rho_offeringstone","Камень для подношений","Offering stone",Mount.Floor,Shelf.Props,null,"Rho_OfferingStone",false,null,false,0f,false),
                new Decor("asset_rho_altarstone_01","Алтарный камень 1","Altar stone 1",Mount.Floor,Shelf.Props,null,"Rho_AltarStone_01",false,null,false,0f,false),
                new Decor("asset_rho_altarstone_02","Алтарный камень 2","Altar stone 2",Mount.Floor,Shelf.Props,null,"Rho_AltarStone_02",false,null,false,0f,false),
                new Decor("asset_rho_altarstone_01_broken","Расколотый алтарный камень","Broken altar stone",Mount.Floor,Shelf.Props,null,"Rho_AltarStone_01_Broken",false,null,false,0f,false),
                new Decor("asset_rho_altarstone_01_fixed","Восстановленный алтарный камень","Restored altar stone",Mount.Floor,Shelf.Props,null,"Rho_AltarStone_01_Fixed",false,null,false,0f,false),
                new Decor("asset_rho_altar_broken","Разбитый алтарь","Broken altar",Mount.Floor,Shelf.Props,null,"Rho_Altar_Broken",false,null,false,0f,false),
                new Decor("asset_rho_altar_fixed","Целый алтарь","Restored altar",Mount.Floor,Shelf.Props,null,"Rho_Altar_Fixed",false,null,false,0f,false),
                new Decor("asset_l_rho_obelisk_01","Обелиск Ро","Rho obelisk",Mount.Floor,Shelf.Props,null,"L_Rho_Obelisk_01",false,null,false,0f,false),
                new Decor("asset_deadbody_skull","Череп","Skull",Mount.Floor,Shelf.Props,null,"DeadBody_Skull",false,null,false,0f,false),
                new Decor("asset_rubblepile_01","Груда камней 1","Rubble pile 1",Mount.Floor,Shelf.Props,null,"RubblePile_01",false,null,false,0f,false),
                new Decor("asset_rubblepile_02","Груда камней 2","Rubble pile 2",Mount.Floor,Shelf.Props,null,"RubblePile_02",false,null,false,0f,false),
                new Decor("asset_prop_plank_04_broken","Сломанная доска","Broken plank",Mount.Floor,Shelf.Props,null,null,false,"Prop_Plank_04_Broken",false,0f,false),
                new Decor("asset_l_fountain","Фонтан","Fountain",Mount.Floor,Shelf.Props,null,"L_Fountain",false,null,false,0f,false),
                new Decor("asset_l_desk","Письменный стол станции","Station desk",Mount.Floor,Shelf.Furniture,null,"L_Desk",false,null,true,0f,false),
                new Decor("asset_prop_bookcasemedium_03","Книжный шкаф 3","Bookcase 3",Mount.Floor,Shelf.Furniture,null,null,false,"Prop_BookcaseMedium_03",true,0f,false),
                new Decor("asset_prop_bookcasemedium_04","Книжный шкаф 4","Bookcase 4",Mount.Floor,Shelf.Furniture,null,null,false,"Prop_BookcaseMedium_04",true,0f,false),
                new Decor("asset_prop_dentistchair","Стоматологическое кресло","Dentist chair",Mount.Floor,Shelf.Furniture,null,null,false,"Prop_DentistChair",false,0f,false),
                new Decor("asset_prop_animatedprisoner_chair","Кресло заключённого","Prisoner chair",Mount.Floor,Shelf.Furniture,null,null,false,"Prop_AnimatedPrisoner_Chair",false,0f,false),
                new Decor("asset_prop_prisonerchair_02","Кресло заключённого 2","Prisoner chair 2",Mount.Floor,Shelf.Furniture,null,null,false,"Prop_PrisonerChair_02",false,0f,false),
                new Decor("asset_prop_prisonerchair_03","Кресло заключённого 3","Prisoner chair 3",Mount.Floor,Shelf.Furniture,null,null,false,"Prop_PrisonerChair_03",false,0f,false),
                new Decor("asset_tram_seating","Сиденья из трамвая","Tram seating",Mount.Floor,Shelf.Furniture,null,"Tram_Seating",false,null,false,0f,false),
                new Decor("tram_seat_narrow","Узкое сиденье трамвая","Narrow tram seat",Mount.Floor,Shelf.Furniture,null,"Tram_Seating",false,null,false,0f,false),
                new Decor("tram_seat_wide","Широкое сиденье трамвая","Wide tram seat",Mount.Floor,Shelf.Furniture,null,"Tram_Seating",false,null,false,0f,false),
                new Decor("asset_l_carpet_hallway","Ковровая дорожка","Hallway carpet",Mount.Floor,Shelf.Furniture,null,"L_Carpet_Hallway",false,null,false,0f,false),
                new Decor("asset_l_basicshelf","Простая полка","Basic shelf",Mount.Wall,Shelf.Storage,null,"L_BasicShelf",false,null,true,0f,false),
                new Decor("asset_prop_equipmentlocker_02","Шкаф снаряжения 2","Equipment locker 2",Mount.Floor,Shelf.Storage,null,null,false,"Prop_EquipmentLocker_02",true,0f,false),
                new Decor("asset_prop_supplycrate_01","Ящик припасов 1","Supply crate model 1",Mount.Floor,Shelf.Storage,null,null,false,"Prop_SupplyCrate_01",true,0f,false),
                new Decor("asset_prop_supplycrate_02","Ящик припасов 2","Supply crate model 2",Mount.Floor,Shelf.Storage,null,null,false,"Prop_SupplyCrate_02",true,0f,false),
                new Decor("asset_l_fueltank_01","Топливный бак","Fuel tank",Mount.Floor,Shelf.Storage,null,"L_FuelTank_01",false,null,true,0f,false),
                new Decor("asset_l_container_01","Грузовой контейнер 1","Cargo container 1",Mount.Floor,Shelf.Storage,null,"L_Container_01",false,null,true,0f,false),
                new Decor("asset_l_container_02","Грузовой контейнер 2","Cargo container 2",Mount.Floor,Shelf.Storage,null,"L_Container_02",false,null,true,0f,false),
                new Decor("asset_l_container_03","Грузовой контейнер 3","Cargo container 3",Mount.Floor,Shelf.Storage,null,"L_Container_03",false,null,true,0f,false),
                new Decor("asset_l_container_04","Грузовой контейнер 4","Cargo container 4",Mount.Floor,Shelf.Storage,null,"L_Container_04",false,null,true,0f,false),
                new Decor("asset_l_container_05","Грузовой контейнер 5","Cargo container 5",Mount.Floor,Shelf.Storage,null,"L_Container_05",false,null,true,0f,false),
                new Decor("asset_l_computer","Компьютер станции","Station computer",Mount.Floor,Shelf.Electronics,null,"L_Computer",false,null,false,0f,false),
                new Decor("asset_l_batterybank","Блок аккумуляторов","Battery bank",Mount.Floor,Shelf.Electronics,null,"L_BatteryBank",false,null,false,0f,false),
                new Decor("asset_prop_computerconsole_basic","Базовый терминал","Basic terminal",Mount.Floor,Shelf.Electronics,null,null,false,"Prop_ComputerConsole_Basic",false,0f,false),
                new Decor("asset_prop_button_console_01","Кнопочный пульт","Button console",Mount.Floor,Shelf.Electronics,null,null,false,"Prop_Button_Console_01",false,0f,false),
                new Decor("asset_prop_diskvendor","Автомат с дискетами","Disk vendor",Mount.Floor,Shelf.Electronics,null,null,false,"Prop_DiskVendor",false,0f,false),
                new Decor("asset_prop_diskvendor_2x","Двойной автомат с дискетами","Double disk vendor",Mount.Floor,Shelf.Electronics,null,null,false,"Prop_DiskVendor_2x",false,0f,false),
                new Decor("asset_prop_rationvendor","Автомат с пайками","Ration vendor",Mount.Floor,Shelf.Electronics,null,null,false,"Prop_RationVendor",false,0f,false),
                new Decor("asset_prop_eventvendor","Автомат событий","Event vendor",Mount.Floor,Shelf.Electronics,null,null,false,"Prop_EventVendor",false,0f,false),
                new Decor("asset_prop_vendingmachine","Станционный автомат","Station vendor",Mount.Floor,Shelf.Electronics,null,null,false,"Prop_VendingMachine",false,0f,false),
                new Decor("asset_prop_vendingmachine_big","Большой торговый автомат","Large vending machine",Mount.Floor,Shelf.Electronics,null,null,false,"Prop_VendingMachine_Big",false,0f,false),
                new Decor("asset_prop_upgradeconsole_experimental","Экспериментальный терминал","Experimental terminal",Mount.Floor,Shelf.Electronics,null,null,false,"Prop_UpgradeConsole_Experimental",false,0f,false),
                new Decor("asset_prop_upgradeconsole_training","Учебный терминал","Training terminal",Mount.Floor,Shelf.Electronics,null,null,false,"Prop_UpgradeConsole_Training",false,0f,false),
                new Decor("asset_prop_upgradeconsole_nodisk","Терминал без дискеты","Terminal without disk",Mount.Floor,Shelf.Electronics,null,"Prop_UpgradeConsole_NoDisk",false,null,false,0f,false),
                new Decor("asset_prop_upgradeconsole_screenanddisk","Терминал с дисководом","Disk and screen terminal",Mount.Floor,Shelf.Electronics,null,null,false,"Prop_UpgradeConsole_ScreenAndDisk",false,0f,false),
                new Decor("asset_prop_radio_artifact","Радио-артефакт","Artifact radio",Mount.Floor,Shelf.Electronics,null,null,false,"Prop_Radio_Artifact",false,0f,false),
                new Decor("asset_prop_pa_ground","Громкоговоритель","PA speaker",Mount.Floor,Shelf.Electronics,null,null,false,"Prop_PA_Ground",false,0f,false),
                new Decor("asset_l_lamppost","Фонарный столб","Lamp post",Mount.Floor,Shelf.Electronics,null,"L_LampPost",false,null,false,0f,false),
                new Decor("asset_l_lightpost_01","Станционный фонарь","Station light post",Mount.Floor,Shelf.Electronics,null,"L_Lightpost_01",false,null,false,0f,false),
                new Decor("asset_prop_woowoopole","Сигнальная стойка","Signal pole",Mount.Floor,Shelf.Electronics,null,"Prop_WooWooPole",false,null,false,0f,false),
                new Decor("asset_l_radome","Радиопрозрачный купол","Radome",Mount.Floor,Shelf.Electronics,null,"L_Radome",false,null,false,0f,false),
                new Decor("asset_l_antennae_02","Антенна","Antenna",Mount.Floor,Shelf.Electronics,null,"L_Antennae_02",false,null,false,0f,false),
                new Decor("asset_prop_rho_artifactdevice_01","Устройство Ро","Rho artifact device",Mount.Floor,Shelf.Electronics,null,null,false,"Prop_Rho_ArtifactDevice_01",false,0f,false),
                new Decor("asset_l_control_panel_01","Панель управления","Control panel",Mount.Wall,Shelf.Electronics,null,"L_Control_Panel_01",false,null,false,0f,false),
                new Decor("asset_l_dooraccessstation","Панель доступа","Door access station",Mount.Wall,Shelf.Electronics,null,"L_DoorAccessStation",false,null,false,0f,false),
                new Decor("asset_prop_locklight","Индикатор замка","Lock light",Mount.Wall,Shelf.Electronics,null,"Prop_LockLight",false,null,false,0f,false),
                new Decor("asset_prop_lever_01","Рычаг 1","Lever 1",Mount.Wall,Shelf.Electronics,null,"Prop_Lever_01",false,null,false,0f,false),
                new Decor("asset_prop_lever_02","Рычаг 2","Lever 2",Mount.Wall,Shelf.Electronics,null,"Prop_Lever_02",false,null,false,0f,false),
                new Decor("asset_prop_floppy_insert","Дисковод","Disk drive",Mount.Wall,Shelf.Electronics,null,"Prop_Floppy_Insert",false,null,false,0f,false),
                new Decor("asset_elevator_button_main","Кнопка лифта","Elevator button",Mount.Wall,Shelf.Electronics,null,"Elevator_Button_Main",false,null,false,0f,false),
                new Decor("asset_l_crane_screen","Дисплей крана","Crane display",Mount.Wall,Shelf.Electronics,null,"L_Crane_Screen",false,null,false,0f,false),
                new Decor("asset_l_vent_grate","Решётка вентиляции","Vent grille",Mount.Wall,Shelf.Electronics,null,"L_Vent_Grate",false,null,false,0f,false),
                new Decor("asset_l_sewerdrain_01","Сливная решётка","Drain cover",Mount.Wall,Shelf.Electronics,null,"L_SewerDrain_01",false,null,false,0f,false),
                new Decor("asset_prop_desklamp_02","Настольный светильник 2","Desk fixture 2",Mount.Floor,Shelf.Electronics,null,null,false,"Prop_DeskLamp_02",false,0f,false),
                new Decor("asset_prop_desklamp_03","Настольный светильник 3","Desk fixture 3",Mount.Floor,Shelf.Electronics,null,null,false,"Prop_DeskLamp_03",false,0f,false),
                new Decor("asset_prop_desklamp_04","Настольный светильник 4","Desk fixture 4",Mount.Floor,Shelf.Electronics,null,null,false,"Prop_DeskLamp_04",false,0f,false),
                new Decor("asset_prop_button_01","Промышленная кнопка 1","Industrial button 1",Mount.Wall,Shelf.Electronics,null,"Prop_Button_01",false,null,false,0f,false),
                new Decor("asset_prop_button_02","Промышленная кнопка 2","Industrial button 2",Mount.Wall,Shelf.Electronics,null,"Prop_Button_02",false,null,false,0f,false),
                new Decor("asset_prop_button_03","Промышленная кнопка 3","Industrial button 3",Mount.Wall,Shelf.Electronics,null,"Prop_Button_03",false,null,false,0f,false),
                new Decor("asset_prop_button_04","Промышленная кнопка 4","Industrial button 4",Mount.Wall,Shelf.Electronics,null,"Prop_Button_04",false,null,false,0f,false),
                new Decor("asset_prop_light_02","Станционный светильник 2","Station light 2",Mount.Wall,Shelf.Electronics,null,"Prop_light_02",false,null,false,0f,false),
                new Decor("asset_prop_light_05","Станционный светильник 5","Station light 5",Mount.Wall,Shelf.Electronics,null,"Prop_light_05",false,null,false,0f,false),
                new Decor("asset_prop_light_07","Станционный светильник 7","Station light 7",Mount.Wall,Shelf.Electronics,null,"Prop_light_07",false,null,false,0f,false),
                new Decor("asset_prop_light_08","Станционный светильник 8","Station light 8",Mount.Wall,Shelf.Electronics,null,"Prop_light_08",false,null,false,0f,false),
                new Decor("asset_l_light_1x2_01","Светильник 1x2 01","Light 1x2 01",Mount.Wall,Shelf.Electronics,null,"L_Light_1x2_01",false,null,false,0f,false),
                new Decor("asset_l_light_1x2_02","Светильник 1x2 02","Light 1x2 02",Mount.Wall,Shelf.Electronics,null,"L_Light_1x2_02",false,null,false,0f,false),
                new Decor("asset_l_light_1x2_03","Светильник 1x2 03","Light 1x2 03",Mount.Wall,Shelf.Electronics,null,"L_Light_1x2_03",false,null,false,0f,false),
                new Decor("asset_l_light_1x2_05","Светильник 1x2 05","Light 1x2 05",Mount.Wall,Shelf.Electronics,null,"L_Light_1x2_05",false,null,false,0f,false),
                new Decor("asset_l_light_1x2_on","Светильник 1x2 On","Light 1x2 On",Mount.Wall,Shelf.Electronics,null,"L_Light_1x2_On",false,null,false,0f,false),
                new Decor("asset_l_light_1x2_off","Светильник 1x2  Off","Light 1x2  Off",Mount.Wall,Shelf.Electronics,null,"L_Light_1x2__Off",false,null,false,0f,false),
                new Decor("asset_l_light_2x2_01","Светильник 2x2 01","Light 2x2 01",Mount.Wall,Shelf.Electronics,null,"L_Light_2x2_01",false,null,false,0f,false),
                new Decor("asset_l_light_2x2_02","Светильник 2x2 02","Light 2x2 02",Mount.Wall,Shelf.Electronics,null,"L_Light_2x2_02",false,null,false,0f,false),
                new Decor("asset_l_light_2x2_03","Светильник 2x2 03","Light 2x2 03",Mount.Wall,Shelf.Electronics,null,"L_Light_2x2_03",false,null,false,0f,false),
                new Decor("asset_l_light_2x2_05","Светильник 2x2 05","Light 2x2 05",Mount.Wall,Shelf.Electronics,null,"L_Light_2x2_05",false,null,false,0f,false),
                new Decor("asset_l_light_abyss_outpost_1x1","Светильник Abyss Outpost 1x1","Light Abyss Outpost 1x1",Mount.Wall,Shelf.Electronics,null,"L_Light_Abyss_Outpost_1x1",false,null,false,0f,false),
                new Decor("asset_l_light_chimney_1x2_01_off","Светильник Chimney 1x2 01 Off","Light Chimney 1x2 01 Off",Mount.Wall,Shelf.Electronics,null,"L_Light_Chimney_1x2_01_Off",false,null,false,0f,false),
                new Decor("asset_l_light_chimney_1x2_01_on","Светильник Chimney 1x2 01 On","Light Chimney 1x2 01 On",Mount.Wall,Shelf.Electronics,null,"L_Light_Chimney_1x2_01_On",false,null,false,0f,false),
                new Decor("asset_l_light_habitation_1x1_01","Светильник Habitation 1x1 01","Light Habitation 1x1 01",Mount.Wall,Shelf.Electronics,null,"L_Light_Habitation_1x1_01",false,null,false,0f,false),
                new Decor("asset_l_light_habitation_1x1_red","Светильник Habitation 1x1 Red","Light Habitation 1x1 Red",Mount.Wall,Shelf.Electronics,null,"L_Light_Habitation_1x1_Red",false,null,false,0f,false),
                new Decor("asset_l_light_habitation_1x2_01_off","Светильник Habitation 1x2 01 Off","Light Habitation 1x2 01 Off",Mount.Wall,Shelf.Electronics,null,"L_Light_Habitation_1x2_01_Off",false,null,false,0f,false),
                new Decor("asset_l_light_habitation_1x2_01_on","Светильник Habitation 1x2 01 On","Light Habitation 1x2 01 On",Mount.Wall,Shelf.Electronics,null,"L_Light_Habitation_1x2_01_On",false,null,false,0f,false),
                new Decor("asset_l_blackboard","Доска для записей","Blackboard",Mount.Wall,Shelf.Props,null,"L_Blackboard",false,null,false,0f,false),
                new Decor("asset_rho_banner_01","Знамя Ро","Rho banner",Mount.Wall,Shelf.Props,null,"Rho_Banner_01",false,null,false,0f,false),
                new Decor("asset_l_rhotrianglebanners_01","Треугольные флаги Ро","Rho pennants",Mount.Wall,Shelf.Props,null,"L_RhoTriangleBanners_01",false,null,false,0f,false),
                new Decor("asset_poster_64x64_01_dm","Плакат «Эмблема»","Poster · 01 dm",Mount.Wall,Shelf.Props,null,null,false,"poster-64x64-01-dm",false,0f,false),
                new Decor("asset_poster_64x64_01_hanginthere","Плакат «Держись»","Poster · 01 hanginthere",Mount.Wall,Shelf.Props,null,null,false,"poster-64x64-01-hanginthere",false,0f,false),
                new Decor("asset_poster_64x64_01_landscape","Плакат «Пейзаж»","Poster · 01 landscape",Mount.Wall,Shelf.Props,null,null,false,"poster-64x64-01-landscape",false,0f,false),
                new Decor("asset_poster_64x64_01_photos","Плакат «Фотографии»","Poster · 01 photos",Mount.Wall,Shelf.Props,null,null,false,"poster-64x64-01-photos",false,0f,false),
                new Decor("asset_poster_64x64_02_futureproducts","Плакат «Продукция будущего»","Poster · 02 futureproducts",Mount.Wall,Shelf.Props,null,null,false,"poster-64x64-02-futureproducts",false,0f,false),
                new Decor("asset_poster_64x64_02_products","Плакат «Каталог продукции»","Poster · 02 products",Mount.Wall,Shelf.Props,null,null,false,"poster-64x64-02-products",false,0f,false),
                new Decor("asset_poster_64x64_03_scientist","Плакат «Учёный»","Poster · 03 scientist",Mount.Wall,Shelf.Props,null,null,false,"poster-64x64-03-scientist",false,0f,false),
                new Decor("asset_poster_64x64_04_scientist2","Плакат «Учёный 2»","Poster · 04 scientist2",Mount.Wall,Shelf.Props,null,null,false,"poster-64x64-04-scientist2",false,0f,false),
                new Decor("asset_poster_64x64_06_landscape","Плакат «Панорама»","Poster · 06 landscape",Mount.Wall,Shelf.Props,null,null,false,"poster-64x64-06-landscape",false,0f,false),
                new Decor("asset_poster_64x64_staycalm","Плакат «Сохраняй спокойствие»","Poster · staycalm",Mount.Wall,Shelf.Props,null,null,false,"poster-64x64-staycalm",false,0f,false),
                new Decor("asset_present_02","Игровой подарок 2","Holiday present 2",Mount.Floor,Shelf.Winter,null,"Present_02",false,null,false,0f,false),
                new Decor("asset_present_03","Игровой подарок 3","Holiday present 3",Mount.Floor,Shelf.Winter,null,"Present_03",false,null,false,0f,false),
                new Decor("asset_present_04","Игровой подарок 4","Holiday present 4",Mount.Floor,Shelf.Winter,null,"Present_04",false,null,false,0f,false),
                new Decor("asset_present_05","Игровой подарок 5","Holiday present 5",Mount.Floor,Shelf.Winter,null,"Present_05",false,null,false,0f,false),
                new Decor("asset_present_06","Игровой подарок 6","Holiday present 6",Mount.Floor,Shelf.Winter,null,"Present_06",false,null,false,0f,false),
                new Decor("asset_present_07","Игровой подарок 7","Holiday present 7",Mount.Floor,Shelf.Winter,null,"Present_07",false,null,false,0f,false),
                new Decor("asset_present_08","Игровой подарок 8","Holiday present 8",Mount.Floor,Shelf.Winter,null,"Present_08",false,null,false,0f,false),
                new Decor("asset_present_09","Игровой подарок 9","Holiday present 9",Mount.Floor,Shelf.Winter,null,"Present_09",false,null,false,0f,false),
                new Decor("asset_present_10","Игровой подарок 10","Holiday present 10",Mount.Floor,Shelf.Winter,null,"Present_10",false,null,false,0f,false),
                new Decor("asset_stocking_01","Рождественский носок 1","Christmas stocking 1",Mount.Wall,Shelf.Winter,null,"Stocking_01",false,null,false,0f,false),
                new Decor("asset_stocking_02","Рождественский носок 2","Christmas stocking 2",Mount.Wall,Shelf.Winter,null,"Stocking_02",false,null,false,0f,false),
                new Decor("asset_slug_grub_christmas_hat","Рождественский колпак","Christmas hat",Mount.Floor,Shelf.Winter,null,"Slug_grub_christmas_hat",false,null,false,0f,false),
                new Decor("asset_smallplantpot_02","Малый горшок 2","Small pot 2",Mount.Floor,Shelf.Plants,null,null,false,"SmallPlantPot_02",false,0f,true),
                new Decor("asset_smallplantpot_03","Малый горшок 3","Small pot 3",Mount.Floor,Shelf.Plants,null,null,false,"SmallPlantPot_03",false,0f,true),
                new Decor("asset_smallplantpot_04","Малый горшок 4","Small pot 4",Mount.Floor,Shelf.Plants,null,null,false,"SmallPlantPot_04",false,0f,true),
                new Decor("asset_prop_tallplantpot_03","Высокий горшок 3","Tall pot 3",Mount.Floor,Shelf.Plants,null,null,false,"Prop_TallPlantpot_03",false,0f,true),
                new Decor("asset_l_bigtree_01","Большое дерево 01","BigTree 01",Mount.Floor,Shelf.Plants,null,"L_BigTree_01",false,null,false,0f,false),
                new Decor("asset_l_bigtree_01_pipeworks","Большое дерево 01 Трубопровод","BigTree 01 Pipeworks",Mount.Floor,Shelf.Plants,null,"L_BigTree_01_Pipeworks",false,null,false,0f,false),
                new Decor("asset_l_bigtree_02","Большое дерево 02","BigTree 02",Mount.Floor,Shelf.Plants,null,"L_BigTree_02",false,null,false,0f,false),
                new Decor("asset_l_bigtree_02_pipeworks","Большое дерево 02 Трубопровод","BigTree 02 Pipeworks",Mount.Floor,Shelf.Plants,null,"L_BigTree_02_Pipeworks",false,null,false,0f,false),
                new Decor("asset_l_bigtree_h_01","Большое дерево H 01","BigTree H 01",Mount.Floor,Shelf.Plants,null,"L_BigTree_H_01",false,null,false,0f,false),
                new Decor("asset_l_bigtree_h_01_pipeworks","Большое дерево H 01 Трубопровод","BigTree H 01 Pipeworks",Mount.Floor,Shelf.Plants,null,"L_BigTree_H_01_Pipeworks",false,null,false,0f,false),
                new Decor("asset_l_dodecaroot_01","Додекорут 01","Dodecaroot 01",Mount.Floor,Shelf.Plants,null,"L_Dodecaroot_01",false,null,false,0f,false),
                new Decor("asset_l_dodecaroot_small","Додекорут малый","Dodecaroot Small",Mount.Floor,Shelf.Plants,null,"L_Dodecaroot_Small",false,null,false,0f,false),
                new Decor("asset_l_medtree_02","Среднее дерево 02","MedTree 02",Mount.Floor,Shelf.Plants,null,"L_MedTree_02",false,null,false,0f,false),
                new Decor("asset_l_medtree_02_pipeworks","Среднее дерево 02 Трубопровод","MedTree 02 Pipeworks",Mount.Floor,Shelf.Plants,null,"L_MedTree_02_Pipeworks",false,null,false,0f,false),
                new Decor("asset_l_medtree_03","Среднее дерево 03","MedTree 03",Mount.Floor,Shelf.Plants,null,"L_MedTree_03",false,null,false,0f,false),
                new Decor("asset_l_metafungus_pod","Стручок метагриба","Metafungus Pod",Mount.Floor,Shelf.Plants,null,"L_Metafungus_Pod",false,null,false,0f,false),
                new Decor("asset_l_metafungus_pod_01","Стручок метагриба 01","Metafungus Pod 01",Mount.Floor,Shelf.Plants,null,"L_Metafungus_Pod_01",false,null,false,0f,false),
                new Decor("asset_l_smallbush","Низкий куст","SmallBush",Mount.Floor,Shelf.Plants,null,"L_SmallBush",false,null,false,0f,false),
                new Decor("asset_l_smalltree_01","Малое дерево 01","SmallTree 01",Mount.Floor,Shelf.Plants,null,"L_SmallTree_01",false,null,false,0f,false),
                new Decor("asset_l_smalltree_01_pipeworks","Малое дерево 01 Трубопровод","SmallTree 01 Pipeworks",Mount.Floor,Shelf.Plants,null,"L_SmallTree_01_Pipeworks",false,null,false,0f,false),
                new Decor("asset_l_smalltree_02","Малое дерево 02","SmallTree 02",Mount.Floor,Shelf.Plants,null,"L_SmallTree_02",false,null,false,0f,false),
                new Decor("asset_l_smalltree_03","Малое дерево 03","SmallTree 03",Mount.Floor,Shelf.Plants,null,"L_SmallTree_03",false,null,false,0f,false),
                new Decor("asset_l_smalltree_h_01","Малое дерево H 01","SmallTree H 01",Mount.Floor,Shelf.Plants,null,"L_SmallTree_H_01",false,null,false,0f,false),
                new Decor("asset_l_smalltree_h_01_abyss","Малое дерево H 01 Бездна","SmallTree H 01 Abyss",Mount.Floor,Shelf.Plants,null,"L_SmallTree_H_01_Abyss",false,null,false,0f,false),
                new Decor("asset_l_smalltree_h_01_pipeworks","Малое дерево H 01 Трубопровод","SmallTree H 01 Pipeworks",Mount.Floor,Shelf.Plants,null,"L_SmallTree_H_01_Pipeworks",false,null,false,0f,false),
                new Decor("asset_prop_organismcilia_01","Реснички организма 01","OrganismCilia 01",Mount.Floor,Shelf.Plants,null,"Prop_OrganismCilia_01",false,null,false,0f,false),
                new Decor("asset_prop_organismcilia_02","Реснички организма 02","OrganismCilia 02",Mount.Floor,Shelf.Plants,null,"Prop_OrganismCilia_02",false,null,false,0f,false),
                new Decor("asset_prop_shroompod_explosive","Грибной стручок","Shroompod Explosive",Mount.Floor,Shelf.Plants,null,"Prop_Shroompod_Explosive",false,null,false,0f,false),
                new Decor("asset_item_blinkeye","Моргающий глаз","Blink Eye",Mount.Floor,Shelf.Props,"Item_BlinkEye",null,false,null,false,0f,false),
                new Decor("asset_item_component","Деталь","Component",Mount.Floor,Shelf.Props,"Item_Component",null,false,null,false,0f,false),
                new Decor("asset_item_component_handwheel","Съёмный маховик","Loose handwheel",Mount.Floor,Shelf.Props,"Item_Component_Handwheel",null,false,null,false,0f,false),
                new Decor("asset_item_floppy_t1_notes","Дискета с заметками","Notes disk",Mount.Floor,Shelf.Props,"Item_Floppy_T1_Notes",null,false,null,false,0f,false),
                new Decor("asset_item_floppy_t1_randomitem","Служебная дискета T1","T1 item disk",Mount.Floor,Shelf.Props,"Item_Floppy_T1_RandomItem",null,false,null,false,0f,false),
                new Decor("asset_item_floppy_variant","Особая дискета","Variant disk",Mount.Floor,Shelf.Props,"Item_Floppy_Variant",null,false,null,false,0f,false),
                new Decor("asset_item_food_meat","Кусок мяса","Meat",Mount.Floor,Shelf.Table,"Item_Food_Meat",null,false,null,false,0f,false),
            };
            // count is taken before the resize so that it marks where the new tail begins.
            int count = items.Length;
            var presets = PosterPresets();
            // Suppose items had N entries, assets has A entries, there are P presets and the first
            // poster sits at index F of assets. The result is the N built-ins, then assets[0..F),
            // then the P presets, then assets[F..A). FindIndex returns -1 when no entry qualifies,
            // and the Array.Copy calls would then receive a negative length and throw, so assets
            // must hold at least one entry that IsPoster accepts.
            int firstPoster = Array.FindIndex(assets, d => PosterFrame.IsPoster(d));
            // Resize keeps the first N entries and leaves the new tail null until the three copies
            // below fill exactly A + P slots.
            Array.Resize(ref items, count + assets.Length + presets.Length);
            Array.Copy(assets, 0, items, count, firstPoster);
            presets.CopyTo(items, count + firstPoster);
            Array.Copy(assets, firstPoster, items, count + firstPoster + presets.Length, assets.Length - firstPoster);
        }
        /// <summary>
        /// Root folder for imported posters. Each image lives in a subfolder named by the lowercase
        /// hex SHA-256 of its bytes, together with an optional crop.json. The path is rebuilt from
        /// BepInEx.Paths.ConfigPath on every access.
        /// </summary>
        private string posterFolder { get { return Path.Combine(BepInEx.Paths.ConfigPath, "SafehouseStudio", "Posters"); } }
        /// <summary>
        /// Accepts .png, .jpg and .jpeg in any letter case because the extension is lowered first.
        /// A path with no extension yields an empty string and returns false.
        /// </summary>
        internal static bool ImageExtension(string path)
        {
            var e = Path.GetExtension(path).ToLowerInvariant();
            return e == ".png" || e == ".jpg" || e == ".jpeg";
        }
        /// <summary>
        /// Reads the pixel size from the file header without decoding the image, then applies
        /// limits: each side from 1 to 8192 and an area of at most 16,777,216 pixels. For example,
        /// 4096×4096 passes exactly at the area cap, while 5000×4000 (20,000,000) is refused
        /// although both sides are under 8192. Any other header leaves both sizes at 0 and returns
        /// false.
        /// </summary>
        internal static bool ImageSize(byte[] b, out int width, out int height)
        {
            width = height = 0;
            // PNG path: checks the file signature and the header chunk type, then reads width and
            // height as big-endian 32-bit values at offsets 16–19 and 20–23. A value with its top
            // bit set becomes negative and fails the later width > 0 test.
            if (b.Length >= 24 && b[0] == 137 && b[1] == 80 && b[2] == 78 && b[3] == 71 && b[4] == 13 && b[5] == 10 && b[6] == 26 && b[7] == 10 && b[12] == 73 && b[13] == 72 && b[14] == 68 && b[15] == 82)
            {
                width = b[16] << 24 | b[17] << 16 | b[18] << 8 | b[19]; height = b[20] << 24 | b[21] << 16 | b[22] << 8 | b[23];
            }
            else if (b.Length >= 4 && b[0] == 255 && b[1] == 216)
            {
                // While the loop runs, o points at a 255 marker prefix, and the inner while skips
                // any run of fill bytes. The loop ends as soon as a byte other than 255 sits where
                // a marker should start, so a damaged stream leaves the size at 0.
                for (int o = 2; o + 4 <= b.Length && b[o] == 255;)
                {
                    while (o < b.Length && b[o] == 255) o++;
                    // Before reading them, checks that the marker byte and a two-byte length are
                    // both inside the buffer.
                    if (o + 3 > b.Length) break;
                    // Markers 218 and 217 mark the start of scan data and the end of the image, so
                    // reaching either means no frame size came before it.
                    int marker = b[o++]; if (marker == 218 || marker == 217) break;
                    // These markers stand alone with no length field, so the loop moves straight
                    // on to the next marker.
                    if (marker == 1 || (marker >= 208 && marker <= 215)) continue;
                    // The segment length is big-endian and counts its own two bytes. A value under
                    // 2 is therefore invalid, and a length running past the buffer stops the scan.
                    int length = b[o] << 8 | b[o + 1];
                    if (length < 2 || o + length > b.Length) break;
                    // Frame-header markers 192–207, excluding 196, 200 and 204. Byte o+2 is sample
                    // precision, followed by height and width as big-endian 16-bit values. length
                    // >= 8 keeps bytes up to o+6 inside the segment.
                    if (marker >= 192 && marker <= 207 && marker != 196 && marker != 200 && marker != 204 && length >= 8)
                    { height = b[o + 3] << 8 | b[o + 4]; width = b[o + 5] << 8 | b[o + 6]; break; }
                    // o sits on the length bytes and length includes them, so this lands on the
                    // next marker prefix.
                    o += length;
                }
            }
            return width > 0 && height > 0 && width <= 8192 && height <= 8192 && (long)width * height <= 16_777_216;
        }
        /// <summary>
        /// Copies image bytes to folder/hash/name, keeping only the file-name part of name. Because
        /// the folder is named by content hash, a file already at that path is treated as the same
        /// image and returned without being rewritten. A new file is first written to a uniquely
        /// named .tmp in the same directory and then moved into place, so the final name appears
        /// only after all bytes are written.
        /// </summary>
        internal static string StoreImage(string folder, string hash, string name, byte[] bytes)
        {
            // CreateDirectory returns the existing folder when there is one, so repeated imports
            // of one image share it.
            var directory = Directory.CreateDirectory(Path.Combine(folder, hash)).FullName;
            var path = Path.Combine(directory, Path.GetFileName(name));
            if (File.Exists(path)) return path;
            var temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
            // If the move fails because the destination appeared in the meantime (another writer
            // stored the same image), that IOException is swallowed and the existing file is kept;
            // any other IOException propagates. The finally removes the temporary file whenever it
            // was not moved.
            try { File.WriteAllBytes(temporary, bytes); try { File.Move(temporary, path); } catch (IOException) when (File.Exists(path)) { } }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
            return path;
        }
        /// <summary>
        /// Serializes the crop to JSON in a temporary file next to the target. It then calls
        /// File.Replace when a crop already exists and File.Move otherwise, so an interrupted write
        /// leaves the previous crop.json in place. The null backup name means File.Replace keeps no
        /// backup copy, and the finally deletes the temporary file if either step failed. The
        /// target directory is not created here.
        /// </summary>
        internal static void WriteCrop(string path, PosterCrop value)
        {
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporary, JsonConvert.SerializeObject(value));
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        /// <summary>
        /// Writes the crop to disk first and only then updates the in-memory default, so if the
        /// write throws, defaultCrop keeps its old value.
        /// </summary>
        internal void RememberCrop(Decor d, PosterCrop crop)
        {
            // d.id must start with "image_", as ImportPoster builds it, and the remainder is the
            // hash folder name. That folder has to exist already because WriteCrop creates no
            // directories. Posters stored on import or reloaded by LoadPosters have one.
            WriteCrop(Path.Combine(posterFolder, d.id.Substring("image_".Length), "crop.json"), crop);
            d.defaultCrop = crop;
        }
        /// <summary>
        /// Returns PosterCrop.Original when no crop file exists or when it cannot be read or parsed
        /// (JSON, IO or access errors). Otherwise the stored crop goes through Normalize with the
        /// image aspect (width / height) before use.
        /// </summary>
        private static PosterCrop LoadCrop(string path, float aspect)
        {
            if (!File.Exists(path)) return PosterCrop.Original;
            try { var result = JsonConvert.DeserializeObject<PosterCrop>(File.ReadAllText(path)); result.Normalize(aspect); return result; }
            catch (Newtonsoft.Json.JsonException) { return PosterCrop.Original; }
            catch (IOException) { return PosterCrop.Original; }
            catch (UnauthorizedAccessException) { return PosterCrop.Original; }
        }
        /// <summary>
        /// Turns an image file into a wall poster entry. With save = true it is the user-import
        /// path: the file may live anywhere, and a copy is stored under posterFolder. With save =
        /// false it is the reload path used by LoadPosters: the file has to sit already in a folder
        /// named after its own hash. The id is "image_" plus the hash, so importing the same bytes
        /// twice returns the first entry. Every validation failure throws InvalidDataException, and
        /// the caller decides whether to log it or report it.
        /// </summary>
        internal Decor ImportPoster(string path, bool save)
        {
            var file = new FileInfo(path);
            // Rejects files under 8 bytes or over 32 MiB (32L << 20 = 33,554,432 bytes) before
            // reading them into memory.
            if (!ImageExtension(path) || !file.Exists || file.Length < 8 || file.Length > 32L << 20)
                throw new InvalidDataException();
            var bytes = File.ReadAllBytes(path);
            int width, height;
            // The header size check runs before hashing and decoding, so images over the limits
            // are refused without any texture being allocated.
            if (!ImageSize(bytes, out width, out height)) throw new InvalidDataException();
            string hash;
            using (var algorithm = System.Security.Cryptography.SHA256.Create())
                hash = BitConverter.ToString(algorithm.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            var id = "image_" + hash;
            Decor existing;
            if (byID.TryGetValue(id, out existing)) return existing;    // No duplicate SHA-256 bytes or procedural prints.
            // On reload, a stored copy whose folder name no longer equals its content hash, for
            // example a file edited in place, is refused.
            if (!save && !string.Equals(file.Directory.Name, hash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException();
            // The 2×2 size is only a starting size, because LoadImage resizes the texture to the
            // image. Mipmaps are requested, and passing true to LoadImage marks the texture
            // non-readable after upload.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            // In the finally, Unity's bool conversion is false for a null or destroyed texture, so
            // the texture is destroyed only when it was never handed to CreatePrint.
            try
            {
                // The decoded size has to equal the header size from ImageSize, so a file whose
                // header and pixel data disagree is refused.
                if (!texture.LoadImage(bytes, true) || texture.width != width || texture.height != height) throw new InvalidDataException();
                texture.wrapMode = TextureWrapMode.Clamp;
                // The file name without its extension serves as both labels. On reload it is the
                // stored copy's name, which StoreImage took from the original file.
                var label = Path.GetFileNameWithoutExtension(file.Name);
                // The copy is stored before the entry is built. If a later step throws, the stored
                // file stays in its hash folder, where LoadPosters will find it.
                if (save) StoreImage(posterFolder, hash, file.Name, bytes);
                var value = new Decor(id, label, label, Mount.Wall, Shelf.Props, null, null, false, "poster-import", false);
                if (native == null) native = new GameVisuals();
                // The aspect comes from the header size, so 1920×1080 gives 1.777…. A crop.json
                // saved earlier for this hash by RememberCrop is picked up here.
                value.defaultCrop = LoadCrop(Path.Combine(posterFolder, hash, "crop.json"), (float)width / height);
                value.posterImage = texture;
                native.CreatePrint(value, texture);
                texture = null;                 // Просмотрщик владеет текстурой и освобождает её вместе с ключом.
                // Registered only after every step that can throw, so a failed import leaves
                // nothing in byID or items.
                byID.Add(id, value);
                // Added to the end of items through the same Append path as discovered entries.
                Append(new List<Decor> { value });
                return value;
            }
            finally { if (texture) UnityEngine.Object.Destroy(texture); }
        }
        /// <summary>
        /// Reloads stored posters. It visits each subfolder of posterFolder whose name is 64
        /// characters long and tries that folder's image files in the order Directory.GetFiles
        /// returns them. A file that fails is logged with its name and the exception message, and
        /// the next file is tried. After the first success the rest of the folder is skipped, so
        /// each folder yields at most one poster.
        /// </summary>
        internal void LoadPosters(Action<string> log)
        {
            // A missing folder means nothing has been imported yet; nothing is created here.
            if (!Directory.Exists(posterFolder)) return;
            foreach (var folder in Directory.GetDirectories(posterFolder))
            {
                // Only the name length is checked here. ImportPoster then requires the name to
                // equal the file's actual hash.
                if (Path.GetFileName(folder).Length != 64) continue;
                foreach (var file in Directory.GetFiles(folder))
                {
                    if (!ImageExtension(file)) continue;
                    try { ImportPoster(file, false); }
                    catch (Exception e) { log("Poster unavailable: " + Path.GetFileName(file) + " | " + e.Message); continue; }
                    break;
                }
            }
        }
        /// <summary>
        /// Builds one blank poster entry per PosterFrame.Formats value and sets posterPreset to its
        /// index. Index 0 is the original-proportion preset with id custom_poster_original. Other
        /// ids replace ':' with 'x', so a format written "3:4" would become custom_poster_3x4. Both
        /// labels put the format text, or the word for original, after a fixed prefix in their
        /// language.
        /// </summary>
        private static Decor[] PosterPresets()
        {
            var presets = new Decor[PosterFrame.Formats.Length];
            for (int i = 0; i < presets.Length; i++)
            {
                var format = PosterFrame.Formats[i];
                var suffix = i == 0 ? "original" : format.Replace(':', 'x');
                presets[i] = new Decor("custom_poster_" + suffix, "Свой плакат · " + (i == 0 ? "Оригинал" : format), "Custom poster · " + (i == 0 ? "Original" : format), Mount.Wall, Shelf.Props, null, null, false, null, false, 0f, false) { posterPreset = i };
            }
            return presets;
        }
        /// <summary>
        /// Generates the placeholder paper pattern for poster presets as opaque grey pixels stored
        /// row by row from y = 0. The outer 1-pixel ring is dark (110), the next 3 pixels form a
        /// light margin (224), and the inside is a checkerboard alternating 238 and 157. The cell
        /// size is a seventh of the shorter side, but at least 4: a 144×96 image gets 96 / 7 = 13,
        /// and a 20×20 image gets 4.
        /// </summary>
        internal static Color32[] CheckerPaper(int width, int height)
        {
            var pixels = new Color32[width * height];
            int cell = Math.Max(4, Math.Min(width, height) / 7);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Distance to the nearest border, 0 on the outermost ring. So edge < 1 is the
                    // outline, and edges 1 to 3 form the margin.
                    int edge = Math.Min(Math.Min(x, width - 1 - x), Math.Min(y, height - 1 - y));
                    byte shade = edge < 1 ? (byte)110 : edge < 4 ? (byte)224 : (x / cell + y / cell) % 2 == 0 ? (byte)238 : (byte)157;
                    pixels[y * width + x] = new Color32(shade, shade, shade, 255);
                }
            }
            return pixels;
        }
        /// <summary>
        /// Creates the placeholder print for a poster preset. The paper aspect comes from
        /// PosterFrame.Paper for a 1×1 input, and the longer side is 144 pixels: aspect 0.75 gives
        /// 108×144, and aspect 1.5 gives 144×96. If anything fails, the texture is destroyed and
        /// the exception rethrown. On success the texture is not destroyed here and stays with the
        /// print that native.CreatePrint made.
        /// </summary>
        private void MakePreset(Decor d)
        {
            if (native == null) native = new GameVisuals();
            float aspect = PosterFrame.Paper(1f, 1f, d.posterPreset).x;
            int width = Mathf.RoundToInt(144f * Mathf.Min(1f, aspect));
            int height = Mathf.RoundToInt(144f / Mathf.Max(1f, aspect));
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, true);
            try
            {
                texture.wrapMode = TextureWrapMode.Clamp;
                // Point filtering keeps the checker cell edges sharp instead of blurring them when
                // scaled.
                texture.filterMode = FilterMode.Point;
                texture.SetPixels32(CheckerPaper(width, height));
                // Apply(true, true) builds the mipmaps and then drops the CPU-side pixel copy, so
                // the pixels cannot be read back afterwards.
                texture.Apply(true, true);
                native.CreatePrint(d, texture);
            }
            catch
            {
                UnityEngine.Object.Destroy(texture);
                throw;
            }
        }
        /// <summary>
        /// Accepts a non-empty name, after AssetName strips "(Clone)" and whitespace. It rejects
        /// Item_Temp, Item_Trinket_Base and any name ending in _Dev or _Test, all compared ignoring
        /// case.
        /// </summary>
        internal static bool PickableAsset(string key)
        {
            var name = AssetName(key);
            return name.Length > 0 && !name.Equals("Item_Temp", StringComparison.OrdinalIgnoreCase)
                && !name.Equals("Item_Trinket_Base", StringComparison.OrdinalIgnoreCase)
                && !name.EndsWith("_Dev", StringComparison.OrdinalIgnoreCase) && !name.EndsWith("_Test", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Name families that AddSceneProp treats as decoration; the match is a case-insensitive
        /// prefix test.
        /// </summary>
        private static readonly string[] propPrefixes = { "Prop_", "Deco_", "Decor_", "Decoration_", "Furniture_", "poster-" };
        /// <summary>
        /// Decides whether a scene object name becomes a wk_prop_ entry. The name needs at least 5
        /// characters, one of the prefixes, no ':' or '(', and no numeric suffix after a final '.'.
        /// None of its parts split on '_', ' ' or '-' may be a technical word. For example,
        /// Prop_Sofa_01 passes, Prop_Sofa_01.002 fails on the numeric suffix, and
        /// Prop_Door_Collider fails because "Collider" matches ignoring case.
        /// </summary>
        internal static bool PropAsset(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            if (name.Length < 5) return false;
            var matchedFamily = false; foreach (var p in propPrefixes) if (name.StartsWith(p, StringComparison.OrdinalIgnoreCase)) { matchedFamily = true; break; }
            if (!matchedFamily || name.Contains(":") || name.Contains("("))
                return false;
            // Names containing "(Clone)" are already excluded by the '(' test, so this catches
            // numbered copies such as ".001". A dot followed by text, as in "Prop.Lamp", does not
            // count as a numeric suffix.
            var suffix = name.LastIndexOf('.');
            if (suffix >= 0 && int.TryParse(name.Substring(suffix + 1), out int number)) return false;
            // Исключить служебные вспомогательные детали. Полный игровой каталог
            // мог бы содержать сотни технических сеток, если бы эти части
            // считались обычной мебелью и декором верхнего уровня.
            foreach (var part in name.Split(new[] { '_', ' ', '-' }))
                if (technicalParts.Contains(part)) return false;
            return true;
        }
        /// <summary>
        /// Compared against whole name parts, not substrings: Prop_Collider is rejected, while a
        /// part such as "Collidertop" would not be.
        /// </summary>
        static readonly HashSet<string> technicalParts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "handhold", "grabgeo", "collider", "colider", "collision", "col", "trigger", "spawn", "lod", "root",
                "navmesh", "fx", "vfx", "lightcone", "audio", "gizmo", "sprite", "proxy", "test", "dev", "brokenpart", "shattered", "cell", "grinder", "spinny", "spinny01", "spinny02", "feet", "shaft", "epilepsy", "tutorial"
            };
        /// <summary>
        /// Builds a readable label. It drops everything up to the first '_', turns '_' and '-' into
        /// spaces and inserts a space at each change from a lower-case to an upper-case letter.
        /// Prop_OfficeChair_01 becomes "Office Chair 01". poster-64x64-staycalm has no '_', so the
        /// whole name is kept and becomes "poster 64x64 staycalm". Digits and runs of capitals do
        /// not cause a split.
        /// </summary>
        private static string PropLabel(string key)
        {
            var start = key.IndexOf('_');
            var raw = start < 0 ? key : key.Substring(start + 1);
            var text = new System.Text.StringBuilder();
            foreach (var c in raw)
            {
                if (c == '_' || c == '-') text.Append(' ');
                else
                {
                    if (text.Length > 0 && char.IsLower(text[text.Length - 1]) && char.IsUpper(c)) text.Append(' ');
                    text.Append(c);
                }
            }
            return text.ToString();
        }
        /// <summary>
        /// Records each model name the entry refers to in sceneNames and its prefab name in
        /// sourceItems, where the first entry registered for a prefab keeps the slot. A null field
        /// contributes nothing.
        /// </summary>
        private void RememberSource(Decor d)
        {
            if (d.sceneObject != null) sceneNames.Add(d.sceneObject);
            if (d.sceneMesh != null) sceneNames.Add(d.sceneMesh);
            if (d.prefab != null)
            {
                sceneNames.Add(d.prefab);
                if (!sourceItems.ContainsKey(d.prefab)) sourceItems.Add(d.prefab, d);
            }
        }
        /// <summary>
        /// Adds a scene object as a generic floor prop, or as a wall prop when its name starts with
        /// "poster-". The name is added to sceneNames as part of the check, so a repeated name, or
        /// one already used by a catalog entry, returns at once. New entries go into byID and
        /// extra, and they reach items only once the caller passes extra to Append.
        /// </summary>
        internal void AddSceneProp(string name, List<Decor> extra)
        {
            if (!PropAsset(name) || !sceneNames.Add(name)) return;
            // Lowercasing makes the id independent of the name's case; Get's wk_prop_ fallback
            // matches it case-insensitively.
            string label = PropLabel(name), id = "wk_prop_" + name.ToLowerInvariant();
            if (byID.ContainsKey(id)) return;
            var d = new Decor(id, label, label, name.StartsWith("poster-", StringComparison.OrdinalIgnoreCase) ? Mount.Wall : Mount.Floor, Shelf.Props, null, name, false, name, false);
            byID.Add(id, d); extra.Add(d);
        }
        /// <summary>
        /// Turns one item object into a catalog row unless one already covers it. Trinkets,
        /// recognised by name or tag, are handed to AddTrinketItem. Other items are skipped when
        /// their key or object name is already some entry's prefab, or when the computed id exists.
        /// The id is wk_weapon_ when the hand item is a melee, shoot or scissors type or a grenade
        /// execution module is present, and wk_item_ otherwise, followed by the lowercased key.
        /// </summary>
        private void DiscoverItem(Item_Object obj, List<Decor> extra)
        {
            // !obj uses Unity's null check, so destroyed objects are skipped, and so are prefabs
            // without an Item_Object, where GetComponent returned null.
            if (!obj || obj.itemData == null) return;
            var item = obj.itemData;
            var objectName = AssetName(obj.name);
            // ItemKey prefers the item data's prefabName unless the object name itself is a
            // trinket name or prefabName is blank. For example, prefabName "Item_Radio" with
            // object "Item_Radio (Clone)" gives "Item_Radio".
            var pickable = ItemKey(item.prefabName, objectName);
            if (!PickableAsset(pickable)) return;
            if (IsTrinketItem(pickable) || IsTrinketItem(objectName) || HasTrinketTag(item))
            {
                AddTrinketItem(obj, extra);
                return;
            }
            // Подбираемые предметы и оружие уже дискаверятся с корректными меню-ключами.
            // Не создавать вторые wk_item_* записи из тех же prefab.
            if (sourceItems.ContainsKey(pickable) || sourceItems.ContainsKey(objectName)) return;
            var handItem = item.handItemAsset;
            // Weapons are recognised by hand-item type or a grenade execution module, not by name.
            bool dataWeapon = handItem is HandItem_Melee || handItem is HandItem_Shoot
                || handItem is HandItem_Scissors
                || (item.executionModules != null && item.executionModules.Exists(m => m is ItemExecutionModule_Grenade));
            var id = (dataWeapon ? "wk_weapon_" : "wk_item_") + pickable.ToLowerInvariant();
            if (byID.ContainsKey(id)) return;
            // Uses the item's own name when it has one, otherwise a label derived from the key.
            var label = string.IsNullOrWhiteSpace(item.itemName) ? PropLabel(pickable) : item.itemName;
            // CreatureKind looks for whole words, so the key and the object name are joined with
            // '_' and split together.
            var creature = CreatureKind(pickable + "_" + objectName);
            // Inspect the actual linked mesh names too.
            if (creature == "Roach" || (creature == null && label.IndexOf("roach", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                // This scan runs only for roach-like items. It inspects every child renderer,
                // including inactive ones. A mesh name that reads as Rat or Spider decides at
                // once; any other creature word is kept while the scan continues. If nothing
                // matched, the item still counts as Roach, because its name or label mentioned
                // roach.
                foreach (var rendererHint in obj.GetComponentsInChildren<Renderer>(true))
                {
                    MeshFilter hintFilter = null;
                    var hintSkinned = rendererHint as SkinnedMeshRenderer;
                    // A skinned renderer carries its own mesh. Other renderers fall back to the
                    // MeshFilter on the same object, and a renderer with neither gives no hint.
                    var hintMesh = hintSkinned != null ? hintSkinned.sharedMesh : (hintFilter = rendererHint.GetComponent<MeshFilter>()) != null ? hintFilter.sharedMesh : null;
                    var hintKind = hintMesh != null ? CreatureKind(hintMesh.name) : null;
                    if (hintKind == "Rat" || hintKind == "Spider") { creature = hintKind; break; }
                    if (hintKind != null) creature = hintKind;
                }
                if (creature == null) creature = "Roach";
            }
            // Rats and spiders get fixed Russian labels and their kind as the English label;
            // roaches and all other items keep the item label.
            var displayLabel = creature == "Rat" ? "Крыса" : creature == "Spider" ? "Паук" : label;
            var english = creature == "Rat" || creature == "Spider" ? creature : label;
            // A weapon whose name also matches a creature goes to Props instead of Weapons.
            var d = new Decor(id, displayLabel, english, Mount.Floor, dataWeapon && creature == null ? Shelf.Weapons : Shelf.Props, pickable);
            // Registering the names here lets later scans in the same or a later pass see this
            // item through sceneNames and sourceItems.
            RememberSource(d);
            byID.Add(id, d); extra.Add(d);
        }
        /// <summary>
        /// True when the single itemTag, or any entry in itemTags, equals "trinket" ignoring case.
        /// A null itemTags list counts as having no tags.
        /// </summary>
        private static bool HasTrinketTag(Item item)
        {
            if (string.Equals(item.itemTag, "trinket", StringComparison.OrdinalIgnoreCase)) return true;
            return item.itemTags != null && item.itemTags.Exists(t => string.Equals(t, "trinket", StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Resolves a stored id to an entry. Exact ids come first, including the aliases added by
        /// DiscoverTrinkets. For wk_weapon_ and wk_item_ ids, the remainder is looked up as a
        /// prefab name in sourceItems, so an id saved in that form still finds an entry registered
        /// under a different id. Null, empty and unknown ids return null, because a failed
        /// TryGetValue leaves d null and that value falls through.
        /// </summary>
        internal Decor Get(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            Decor d;
            if (byID.TryGetValue(id, out d)) return d;
            // Forward-compatible dynamic fallbacks. Old placements and undiscovered rebar styles
            // resolve through their native parent instead of acquiring a second hidden catalog row.
            if (id.StartsWith("wk_weapon_", StringComparison.Ordinal) && sourceItems.TryGetValue(id.Substring("wk_weapon_".Length), out d)) return d;
            if (id.StartsWith("wk_item_", StringComparison.Ordinal) && sourceItems.TryGetValue(id.Substring("wk_item_".Length), out d)) return d;
            if (id.StartsWith("wk_prop_", StringComparison.Ordinal))
            {
                var key = id.Substring("wk_prop_".Length);
                // wk_prop_ ids hold the name lowercased, so the comparison ignores case.
                // Array.Find returns the first match in items order, or null.
                d = Array.Find(items, e => string.Equals(e.sceneMesh, key, StringComparison.OrdinalIgnoreCase) || string.Equals(e.sceneObject, key, StringComparison.OrdinalIgnoreCase));
            }
            return d;
        }
        /// <summary>
        /// Adds new entries after the current ones in ordinal id order, so each discovery pass
        /// lands in the same order whatever order the scan produced; earlier entries keep their
        /// positions. The caller's list is sorted in place. An empty list leaves items untouched.
        /// </summary>
        internal void Append(List<Decor> extra)
        {
            if (extra.Count == 0) return;
            extra.Sort(delegate(Decor a, Decor b) { return StringComparer.Ordinal.Compare(a.id, b.id); });
            var merged = new Decor[items.Length + extra.Count];
            Array.Copy(items, merged, items.Length);
            extra.CopyTo(merged, items.Length);
            items = merged;
        }
        /// <summary>
        /// Discovery and binding pass. It scans the asset database's item prefabs, then its trinket
        /// assets, then every Item_Object Resources.FindObjectsOfTypeAll returns, which also
        /// includes inactive objects and assets. It appends what it found and asks GameVisuals to
        /// bind models for the catalog. Known entries are skipped by the id and source checks, so a
        /// repeated call adds only newly found items. It returns what native.Bind reports.
        /// </summary>
        internal bool BindGameModels(Action<string> log)
        {
            // Resources.Load can cheaply populate itemPrefabs, but not every active item data asset
            // is a prefab. Also sweep active world/preload instances so objects such as keys,
            // notes, rope, trinkets, and artifact props expose their complete data for placement.
            if (native == null) native = new GameVisuals();
            // Falls back to loading the database asset by name when the asset manager has not set
            // baseDatabase. If neither exists, only the loaded objects are scanned.
            var database = CL_AssetManager.baseDatabase;
            if (database == null) database = Resources.Load<WKAssetDatabase>("WK_AssetDatabase");
            var extra = new List<Decor>();
            if (database != null && database.itemPrefabs != null)
                foreach (var source in database.itemPrefabs)
                    if (source != null) DiscoverItem(source.GetComponent<Item_Object>(), extra);
            // Trinket assets are handled before the loaded-object sweep, so the sweep's
            // AddTrinketItem calls reuse the rows made here.
            if (database != null) DiscoverTrinkets(database, extra);
            var sources = Resources.FindObjectsOfTypeAll<Item_Object>();
            foreach (var source in sources) DiscoverItem(source, extra);
            // Appended before native.Bind, so the discovered entries are already in items when
            // Bind runs.
            Append(extra);
            lightArt.FindFlame();
            var ready = native.Bind(this, sources, log);
            int placeable = 0, badged = 0;
            var missing = new List<string>();
            // Counts placeable entries. A Trinkets-shelf entry counts as a 3D trinket when it is
            // placeable; otherwise its id goes on the pending list.
            foreach (var d in items)
            {
                if (d.Placeable) placeable++;
                if (!d.OnShelf(Shelf.Trinkets)) continue;
                if (d.Placeable) badged++; else missing.Add(d.id);
            }
            var coverage = "Placeable models: " + placeable + "; 3D trinkets: " + badged + "; pending trinkets: " + string.Join(", ", missing.ToArray());
            // The summary is logged only when it differs from the previous call's.
            if (coverage != lastCoverage) { lastCoverage = coverage; log(coverage); }
            return ready;
        }
        /// <summary>
        /// Last summary logged by BindGameModels. It is null before the first call, so the first
        /// summary always differs and gets logged.
        /// </summary>
        private string lastCoverage;
        /// <summary>
        /// Reduces a trinket asset or item name to the suffix used in trinket_ ids. The name is
        /// trimmed and lowercased, the Item_Tricket_, Item_Trinket_ and Trinket_ texts and all
        /// spaces and underscores are removed, and a few results are mapped to catalog spellings.
        /// Item_Trinket_GoldNugget becomes nugget, Item_Tricket_RhoAmulet becomes rhoamulet, and
        /// Item_Trinket_Photo becomes photoofhome. Null or empty input gives an empty string.
        /// </summary>
        internal static string TrinketKey(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            var key = name.Trim().ToLowerInvariant().Replace("item_tricket_", "").Replace("item_trinket_", "")
                .Replace("trinket_", "").Replace(" ", "").Replace("_", "");
            switch (key)
            {
                case "goldnugget": return "nugget";
                case "betamax": return "beta";
                case "photo": return "photoofhome";
                case "bagexpander": return "bagupgrade";
                default: return key;
            }
        }
        /// <summary>
        /// A pure name test: an Item_Trinket_ prefix in any case, excluding the Item_Trinket_Base
        /// name itself. The Item_Tricket_ spelling does not count here.
        /// </summary>
        internal static bool IsTrinketItem(string key)
        { return key != null && key.StartsWith("Item_Trinket_", StringComparison.OrdinalIgnoreCase) && !key.Equals("Item_Trinket_Base", StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Returns the trinket row for an item object, creating it if needed, and marks it
        /// nativeTrinket. Without matchedSuffix, the item needs an Item_Trinket_ name or a trinket
        /// tag. With it, as passed by DiscoverTrinkets, any pickable item granted by a trinket
        /// asset is accepted and filed under that trinket's suffix. Returns null when the item is
        /// rejected.
        /// </summary>
        private Decor AddTrinketItem(Item_Object source, List<Decor> extra, string matchedSuffix = null)
        {
            // itemData may be null here; then only the object name forms the key, and the tag test
            // counts as failed.
            var item = source.itemData;
            var objectName = AssetName(source.name);
            var key = ItemKey(item != null ? item.prefabName : null, objectName);
            if (!PickableAsset(key) || (matchedSuffix == null && !IsTrinketItem(key) && (item == null || !HasTrinketTag(item)))) return null;
            var suffix = matchedSuffix ?? TrinketKey(key);
            // The moon rock keeps the built-in id "moonrock" instead of trinket_moonrock, so it
            // meets the entry already in items.
            var id = suffix == "moonrock" ? "moonrock" : "trinket_" + suffix;
            Decor existing;
            // A granted item that is not named as a trinket but already has a row through its
            // prefab keeps that row's id. It is marked as a trinket instead of gaining a second
            // row.
            if (!IsTrinketItem(key) && sourceItems.TryGetValue(key, out existing)) id = existing.id;
            Decor d;
            if (!byID.TryGetValue(id, out d))
            {
                var label = string.IsNullOrWhiteSpace(item != null ? item.itemName : null) ? PropLabel(key) : item.itemName;
                d = new Decor(id, label, label, Mount.Floor, Shelf.Trinkets, key, key, false);
                RememberSource(d); byID.Add(id, d); extra.Add(d);
            }
            d.nativeTrinket = true;
            // Keeps one source object per row. An object outside any loaded scene (scene.IsValid()
            // is false for prefab assets) replaces a scene instance, but once a non-scene source
            // is held, no later object replaces it.
            if (d.trinketSource == null || (d.trinketSource.gameObject.scene.IsValid() && !source.gameObject.scene.IsValid()))
                d.trinketSource = source;
            return d;
        }

        /// <summary>
        /// Maps a mesh or object name from the scene to a trinket row. A trailing number after the
        /// last '.' is dropped, so Item_Trinket_Chalk.002 is read as Item_Trinket_Chalk and gives
        /// id trinket_chalk. Both the Item_Trinket_ and Item_Tricket_ prefixes are accepted. A new
        /// row takes its label from the text after the first two '_' parts ("Chalk" here) and keeps
        /// the original name with its suffix. The caller must Append extra for new rows to reach
        /// items.
        /// </summary>
        internal Decor TrinketMesh(string name, List<Decor> extra)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var key = name; var index = key.LastIndexOf('.');
            if (index > 0 && int.TryParse(key.Substring(index + 1), out int ignored)) key = key.Substring(0, index);
            if ((!IsTrinketItem(key) && !key.StartsWith("Item_Tricket_", StringComparison.OrdinalIgnoreCase)) || !PickableAsset(key)) return null;
            var suffix = TrinketKey(key);
            var id = suffix == "moonrock" ? "moonrock" : "trinket_" + suffix;
            Decor d;
            if (!byID.TryGetValue(id, out d))
            {
                // PropLabel drops up to its own first '_', so together with this cut both the
                // "Item" and the "Trinket" part are removed from the label.
                var raw = key.Substring(key.IndexOf('_') + 1);
                var label = PropLabel(raw);
                d = new Decor(id, label, label, Mount.Floor, Shelf.Trinkets, null, name, false);
                RememberSource(d); byID.Add(id, d); extra.Add(d);
            }
            d.nativeTrinket = true;
            return d;
        }

        /// <summary>
        /// Returns suffix when the granted item's key, with a leading Item_ removed, reduces
        /// through TrinketKey to the trinket asset's suffix, and null otherwise. With null,
        /// AddTrinketItem accepts the item only when it is a trinket by name or tag. Example: for
        /// an asset whose name reduces to moonrock, a granted Item_Trinket_MoonRock gives
        /// "Trinket_MoonRock", which reduces to moonrock and so matches.
        /// </summary>
        private static string MatchedGrant(Item_Object item, string suffix)
        {
            var key = ItemKey(item.itemData != null ? item.itemData.prefabName : null, item.name);
            if (key.StartsWith("Item_", StringComparison.OrdinalIgnoreCase)) key = key.Substring(5);
            return TrinketKey(key) == suffix ? suffix : null;
        }

        /// <summary>
        /// Handles each trinket asset in turn. If any granted item yields a row, the trinket id for
        /// its suffix is also mapped in byID to that row, without a new item. Otherwise, an
        /// existing row with that id gets the asset's icon as badge when it has no source object.
        /// If there is no such row, a new one is made from the asset's title (or name), using
        /// Item_Trinket_&lt;suffix&gt; names and the icon as badge. Assets that grant nothing and
        /// reduce to an empty suffix are skipped.
        /// </summary>
        private void DiscoverTrinkets(WKAssetDatabase db, List<Decor> extra)
        {
            if (db.trinketAssets == null) return;
            foreach (var trinket in db.trinketAssets)
            {
                if (!trinket) continue;
                var suffix = TrinketKey(trinket.name);
                Decor itemDecor = null;
                if (trinket.itemsToGrant != null) foreach (var item in trinket.itemsToGrant)
                    {
                        if (!item) continue;
                        var grant = AddTrinketItem(item, extra, MatchedGrant(item, suffix));
                        // When several granted items yield rows, the last one becomes itemDecor.
                        if (grant != null) itemDecor = grant;
                    }
                if (itemDecor != null)
                {
                    var alias = suffix == "moonrock" ? "moonrock" : "trinket_" + suffix;
                    // The alias is added only when the id is free, so it never replaces a row
                    // already registered under that id.
                    if (suffix.Length > 0 && !byID.ContainsKey(alias)) byID.Add(alias, itemDecor);
                    continue;
                }
                if (string.IsNullOrEmpty(suffix)) continue;
                var id = suffix == "moonrock" ? "moonrock" : "trinket_" + suffix;
                Decor d;
                if (byID.TryGetValue(id, out d))
                {
                    if (d.trinketSource == null && trinket.icon) d.badge = trinket.icon;
                    continue;
                }
                var label = string.IsNullOrWhiteSpace(trinket.title) ? trinket.name : trinket.title;
                // Built without RememberSource, so its Item_Trinket_ names are not recorded in
                // sceneNames or sourceItems.
                d = new Decor(id, label, label, Mount.Floor, Shelf.Trinkets, "Item_Trinket_" + suffix, "Item_Trinket_" + suffix, false) { badge = trinket.icon };
                byID.Add(id, d); extra.Add(d);
            }
        }
        /// <summary>
        /// Tries the shader names in order and returns the first that exists and is supported on
        /// the current hardware. When none qualifies it throws InvalidOperationException, which
        /// aborts Initialize.
        /// </summary>
        private static Shader Find(params string[] names)
        {
            foreach (var name in names)
            {
                var shader = Shader.Find(name);
                if (shader && shader.isSupported) return shader;
            }
            throw new InvalidOperationException("Decoration shader unavailable");
        }

        /// <summary>
        /// Must run once, before BindGameModels, LoadPosters or ImportPoster. It registers every
        /// entry then in items through byID.Add, which throws on an id already present. It also
        /// fills sourceItems and sceneNames, which the discovery methods need to avoid duplicates.
        /// Beyond that it creates the palette, the green and red preview materials, the poster
        /// preset prints and the meshes of entries with LegacyOnly set.
        /// </summary>
        internal void Initialize()
        {
            // A non-null currentRenderPipeline means a scriptable pipeline is active, so URP Lit
            // is tried first; otherwise the built-in Standard shader is. Sprites/Default and
            // Unlit/Color are the last resorts in both lists.
            var pipeline = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline
                ? Find("Universal Render Pipeline/Lit", "Sprites/Default", "Unlit/Color")
                : Find("Standard", "Legacy Shaders/Diffuse", "Sprites/Default", "Unlit/Color");
            for (int i = 0; i < palette.Length; i++)
            {
                // The codes are stored without '#', so it is added here for the HTML-style parser.
                Color color; ColorUtility.TryParseHtmlString("#" + colors[i], out color);
                var material = palette[i] = new Material(pipeline) { color = color };
                // URP Lit reads _BaseColor rather than the _Color property behind Material.color,
                // so the colour is set on both whenever the shader has _BaseColor.
                if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            }
            var visual = Find("Sprites/Default", "Legacy Shaders/Transparent/Diffuse", "Unlit/Color");
            // Half-transparent (alpha 0.55) green and red materials, which Tint uses for valid and
            // invalid placement previews.
            green = new Material(visual) { color = new Color(.15f, 1f, .43f, .55f) };
            red = new Material(visual) { color = new Color(1, .16f, .16f, .55f) };
            foreach (var d in items)
            {
                // Presets get a placeholder print, and LegacyOnly entries get an embedded mesh.
                // Other entries get no model here.
                if (d.posterPreset >= 0) MakePreset(d);
                else if (d.LegacyOnly) ReadModel(d);
                byID.Add(d.id, d); RememberSource(d);
            }
        }
        internal Material green, red;
        /// <summary>
        /// Opens the embedded resource named "decor." plus the given name from this assembly. It
        /// throws FileNotFoundException carrying that name when the resource is absent.
        /// </summary>
        private static Stream Resource(string name)
        { return Assembly.GetExecutingAssembly().GetManifestResourceStream("decor." + name) ?? throw new FileNotFoundException(name); }
        /// <summary>
        /// Builds a legacy mesh from the embedded &lt;id&gt;.meshbin file. The file holds an Int32
        /// triangle count, then for each triangle one byte of palette index and three vertices of
        /// three Singles each, which BinaryReader reads little-endian. A truncated file throws
        /// EndOfStreamException.
        /// </summary>
        private void ReadModel(Decor d)
        {
            var vertices = new List<Vector3>(); var submeshes = new SortedDictionary<int, List<int>>();
            using (var reader = new BinaryReader(Resource(d.id + ".meshbin")))
            {
                int triangles = reader.ReadInt32();
                for (int t = 0; t < triangles; t++)
                {
                    int index = reader.ReadByte(); List<int> indices;
                    if (!submeshes.TryGetValue(index, out indices)) submeshes.Add(index, indices = new List<int>());
                    // Vertices are not shared: each triangle adds three new ones.
                    // RecalculateNormals then gives every face its own flat normal.
                    for (int v = 0; v < 3; v++) { indices.Add(vertices.Count); vertices.Add(new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle())); }
                }
            }
            var mesh = d.mesh = new Mesh { name = d.en };
            mesh.SetVertices(vertices);
            mesh.subMeshCount = submeshes.Count;
            d.materials = new Material[submeshes.Count];
            int sub = 0;
            // SortedDictionary orders the submeshes by palette index. With indices 3 and 7 in the
            // file, submesh 0 uses palette[3] and submesh 1 uses palette[7]; an index above 15
            // falls outside palette.
            foreach (var part in submeshes) { mesh.SetTriangles(part.Value, sub); d.materials[sub++] = palette[part.Key]; }
            // Bounds are recalculated after the triangles are set and copied to d.bounds for
            // placement.
            mesh.RecalculateNormals(); mesh.RecalculateBounds(); d.bounds = mesh.bounds;
        }
        /// <summary>
        /// Creates the visual object for an entry under parent, keeping local coordinates because
        /// worldPositionStays is false. A bound template is cloned whole. Otherwise the entry must
        /// be LegacyOnly with a built mesh, which gets a new object whose MeshFilter and
        /// MeshRenderer share the entry's mesh and palette materials. Anything else throws
        /// InvalidOperationException naming the id. ghost changes only the object's name.
        /// </summary>
        internal GameObject Make(Decor d, Transform parent, bool ghost = false)
        {
            if (d.template)
            {
                // The native game model owns its full materials and renderer classes. Instantiate it
                // as-is for inventory and placed state.
                var gameModel = UnityEngine.Object.Instantiate(d.template, parent, false);
                gameModel.name = ghost ? "Placement preview" : d.en;
                return gameModel;
            }
            if (!d.LegacyOnly || d.mesh == null) throw new InvalidOperationException("Game model unavailable: " + d.id);
            var go = new GameObject(ghost ? "Placement preview" : d.en);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = d.mesh;
            var r = go.AddComponent<MeshRenderer>(); r.sharedMaterials = d.materials;
            return go;
        }
        /// <summary>
        /// Replaces every material slot of each renderer with the green or red preview material and
        /// turns shadow casting and receiving off. sharedMaterials hands back a copy of the array,
        /// so the copy is edited and assigned back. The previous materials are not kept or restored
        /// here.
        /// </summary>
        internal void Tint(Renderer[] renderers, bool valid)
        {
            foreach (var r in renderers)
            {
                var materials = r.sharedMaterials;
                for (int i = 0; i < materials.Length; i++) materials[i] = valid ? green : red;
                r.sharedMaterials = materials; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false;
            }
        }
        /// <summary>
        /// Renders at most one missing icon per call for the given shelf, page and query, spreading
        /// preview rendering over several calls. seen counts only visible entries, because the ++
        /// runs only after Visible is true. seen / PageSize selects the page: with PageSize 8, page
        /// 2 holds visible entries 16 to 23 counted from 0.
        /// </summary>
        internal void RenderNext(Shelf shelf, int page, string query, Action<string> log)
        {
            int seen = 0;
            foreach (var d in items)
            {
                // Only entries with a bound template and no icon, whose retry time has passed, are
                // tried.
                if (Visible(d, shelf, query) && seen++ / PageSize == page && d.template && !d.icon && Time.unscaledTime >= d.previewRetry)
                {
                    // The next attempt for this entry is pushed 15 seconds ahead in unscaled time
                    // whether the render succeeds or not. A failure is logged and flagged in
                    // previewFailed while the icon stays empty.
                    d.previewRetry = Time.unscaledTime + 15;
                    try { d.icon = ModelPortrait.Render(d); }
                    catch (Exception error) { d.previewFailed = true; log("Catalog preview " + d.id + ": " + error.Message); }
                    break;
                }
            }
        }
        /// <summary>
        /// Releases lightArt, surfaces and the GameVisuals helper if one was created. It then
        /// destroys each entry's mesh and icon, the palette materials and the two preview
        /// materials. Unity's bool check skips null and already destroyed objects.
        /// </summary>
        public void Dispose()
        {
            lightArt.Dispose(); surfaces.Dispose();
            if (native != null) native.Dispose();
            foreach (var d in items) { if (d.mesh) UnityEngine.Object.Destroy(d.mesh); if (d.icon) UnityEngine.Object.Destroy(d.icon); }
            foreach (var material in palette) if (material) UnityEngine.Object.Destroy(material);
            if (green) UnityEngine.Object.Destroy(green);
            if (red) UnityEngine.Object.Destroy(red);
        }
        /// <summary>
        /// Case-insensitive AND search: every space- or tab-separated query word must occur as a
        /// substring of the Russian label, the English label and the id (with underscores as
        /// spaces) joined together. ё counts as е on both sides, and a blank query matches
        /// everything. Example: for the pine entry, "ёлка hol" gives the words "елка" and "hol",
        /// and both occur in "нарядная елка holiday pine pine".
        /// </summary>
        internal static bool Matches(string id, string ru, string en, string query)
        {
            if (string.IsNullOrWhiteSpace(query)) return true;
            var haystack = (ru + " " + en + " " + id.Replace('_', ' ')).ToLowerInvariant().Replace('ё', 'е');
            // Imported-art shortcut. Do not add broad class words such as model,
            // so the search still matches only authored customizable images.
            if (id.StartsWith("image_", StringComparison.Ordinal)) haystack += " свой плакат свои плакаты custom poster imported image";
            // Extra search words in both languages for the candles entry only.
            if (id == "candles") haystack += " свеча свечу свечка свечки свечку свечей candle wax wick";
            foreach (var word in query.ToLowerInvariant().Replace('ё', 'е').Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                if (haystack.IndexOf(word, StringComparison.Ordinal) < 0) return false;
            return true;
        }

        /// <summary>
        /// A non-placeable entry is never visible. With a blank query the shelf filter applies;
        /// with a query the shelf is ignored and the whole catalog is searched. The match result is
        /// cached on the entry against the last query string, so repeated calls with the same query
        /// during paging skip Matches.
        /// </summary>
        internal static bool Visible(Decor d, Shelf shelf, string query)
        {
            if (!d.Placeable) return false;
            if (string.IsNullOrWhiteSpace(query)) return d.OnShelf(shelf);
            if (d.lastQuery != query) { d.lastQuery = query; d.lastMatch = Matches(d.id, d.ru, d.en, query); }
            return d.lastMatch;
        }
        /// <summary>
        /// Strips Unity's "(Clone)" suffix (7 characters) and the space before it, so "Item_Radio
        /// (Clone)" becomes "Item_Radio". In that case only the trailing end is trimmed; other
        /// names are trimmed on both sides. Null or empty input gives an empty string.
        /// </summary>
        internal static string AssetName(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            return raw.EndsWith("(Clone)", StringComparison.Ordinal)
                ? raw.Substring(0, raw.Length - 7).TrimEnd() : raw.Trim();
        }

        /// <summary>
        /// Chooses the key for an item. It uses the object name when that is itself a trinket name
        /// or when prefabName is blank, and prefabName otherwise, both passed through AssetName.
        /// When both are empty the result is an empty string, which PickableAsset rejects.
        /// </summary>
        internal static string ItemKey(string prefab, string obj)
        {
            var objectKey = AssetName(obj);
            if (IsTrinketItem(objectKey) || string.IsNullOrWhiteSpace(prefab)) return objectKey;
            return AssetName(prefab);
        }
        /// <summary>
        /// Splits the lowercased key on '_', ' ', '-' and '.' and looks for whole words. rat or
        /// ratking gives Rat, spider or arachnid gives Spider, and roach gives Roach, checked in
        /// that order. "Item_Rat_Body" yields Rat, while "Item_Pirate" yields null because pirate
        /// does not match any word as a whole.
        /// </summary>
        internal static string CreatureKind(string key)
        {
            var words = key.ToLowerInvariant().Split('_', ' ', '-', '.');
            if (Array.IndexOf(words, "rat") >= 0 || Array.IndexOf(words, "ratking") >= 0) return "Rat";
            if (Array.IndexOf(words, "spider") >= 0 || Array.IndexOf(words, "arachnid") >= 0) return "Spider";
            if (Array.IndexOf(words, "roach") >= 0) return "Roach";
            return null;
        }
    }
}
