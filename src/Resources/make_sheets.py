#!/usr/bin/env python3
"""Writes the UI sprite sheets that LoadingScreen.LoadGraphics loads (CrusadersUI.bytes, UIPeter.bytes,
iconSheet.bytes, VisualEffects.bytes) in the cache format CachedClipLoader reads: one blank 1x1 PNG
texture, then one single-clip entry (mode 1) per graphic with one frame of the size below. No art
ships: the frames are blank and only give each UI graphic the size its layout code reads.
Where the code placing a graphic expects its registration point elsewhere than the top left, the
line gives that point (x y from the top left).
Run from this folder after editing the table: python3 make_sheets.py"""
import struct, zlib

FRAMES = """
CrusadersUI HeroBoxBG 315 87
CrusadersUI LevelUpButtonBG 86 32
iconSheet Icon_General_GoldBG 14 14
CrusadersUI TutorialArrow 40 56 20 0
CrusadersUI Crusaders_GoldIcon 21 21
CrusadersUI Crusaders_DPSIcon 21 21
CrusadersUI LineFade 64 21
CrusadersUI QuickButton_Settings 40 40
CrusadersUI QuickButton_Shop 40 40
CrusadersUI QuickButton_Talents 40 40
CrusadersUI BuffQuickMenuButton 40 40
CrusadersUI QuestActiveIcon 20 20
CrusadersUI QuestCompleteIcon 20 20
CrusadersUI YellowArrowButton 36 36
CrusadersUI MapNodeUI 20 20 10 10
CrusadersUI NextAreaArrow 16 16
CrusadersUI Cape_Back_SkullShield 24 24
CrusadersUI UI_BrownTabBarTab 64 30
CrusadersUI UI_CloseButton 26 26 13 13
CrusadersUI AbilityBarBackground 380 40
CrusadersUI PowerBarItemBackground 36 36
UIPeter PromotionNotificationBG 200 56 200 0
CrusadersUI UI_GenericGreenButton 64 32
CrusadersUI UI_GenericBlueButton 64 32
UIPeter UIPhone_ReturnRewardBackground 200 200
UIPeter UIPhone_GenericBlueButton 64 56
UIPeter UIPhone_GenericGreenButton 64 56
UIPeter UIPhone_CloseButton 56 56
CrusadersUI EquipmentBox 44 44
CrusadersUI UI_Generic_Green_SquareBG 28 28 14 14
CrusadersUI HeroUpgradeBGShapes 28 28 14 14
UIPeter UIPhone_HeroBench_MiniHeroUpgrade 24 24 12 12
UIPeter UIPhone_HeroBench_DollarSign 12 12
UIPeter UIPhone_HeroBench_ProfileBorder 92 78
UIPeter UIPhone_LevelUpButton 116 88
UIPeter UIPhone_HeroBench_GoldIcon 24 24 12 12
UIPeter UIPhone_HeroBench_DPSBackground 72 90
UIPeter UIPhone_HeroBench_DPSIcon 20 20 10 10
UIPeter UIPhone_HeroBench_EquipmentBox 25 20
UIPeter UIPhone_GoldIcon 40 40
UIPeter UIPhoneDPSIcon 40 40 20 20
UIPeter UIPhone_MiniArrow 16 10 8 5
UIPeter UIPhone_SettingsIcon 60 60
UIPeter UIPhone_BuffButton 60 60
CrusadersUI UI_RadioButton 26 26
CrusadersUI UI_ShopDialog_CurrencyBox 150 34
CrusadersUI UI_ShopBuyButton_CurrencyRubyIcon 20 20
CrusadersUI UITextFieldBackGround 64 28
UIPeter UIPhone_HeroBench_Tab 110 54
iconSheet UIPhone_TabIcon_Crusaders 40 40
iconSheet UIPhone_TabIcon_Abilities 40 40
iconSheet UIPhone_TabIcon_Inventory 40 40
iconSheet UIPhone_TabIcon_Trinket 40 40
iconSheet UIPhone_TabIcon_Quests 40 40
iconSheet UIPhone_TabIcon_Achieves 40 40
iconSheet TabIcon_Stats 40 40
iconSheet NewIcon 20 20
VisualEffects LevelUpFlarePortrait 41 34
"""

def png_1x1():
    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", 1, 1, 8, 6, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(b"\0\0\0\0\0")) + chunk(b"IEND", b""))

def entry(name, w, h, reg):
    clip = struct.pack("<i", 1) + struct.pack("<5d", 0, 0, w, h, 30) + struct.pack("<i?iii", 1, False, 0, 1, 0)
    clip += struct.pack("<?", bool(reg)) + (struct.pack("<2d", -reg[0], -reg[1]) if reg else b"")
    clip += struct.pack("<i4d", 0, 0, 0, w, h)
    data = name.encode("utf-8")
    return struct.pack("<ih", 0, len(data)) + data + struct.pack("<i", len(clip)) + clip

sheets = {}
for line in FRAMES.strip().splitlines():
    sheet, name, w, h, *reg = line.split()
    sheets.setdefault(sheet, []).append(entry(name, int(w), int(h), [float(v) for v in reg]))
for sheet in ("CrusadersUI", "UIPeter", "iconSheet", "VisualEffects"):
    png = png_1x1()
    with open(sheet + ".bytes", "wb") as f:
        f.write(struct.pack("<ii", 1, len(png)) + png + b"".join(sheets.get(sheet, [])))
