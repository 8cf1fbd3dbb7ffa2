/*
 * Builds an HTML report that breaks the active campaign's total DPS and gold multiplier down into
 * the effects that produce them, writes it to a temporary file and opens it. ProduceBreakdown
 * first renders a small portrait of each unbenched hero to a base64 PNG, and only when every
 * pending portrait has loaded does it run the DPS and gold breakdowns. Each breakdown builds a
 * tree of Section objects through the shared cursor field current, which InitRootSection,
 * StartSection and EndSection move, so starts and ends must stay balanced. Each value is
 * recomputed by re-running the owner's effect groups with a filter on pool, category or single
 * key. The finished trees are rendered by placeholder replacement into string templates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Effects;
using UnityEngine;
using CrusadersGame.Defs;
using CrusadersGame.GameUtils;
using CrusadersGame.SpecialEvent;
using CrusadersGame.User;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen
{
    /// <summary>
    /// Holds the state of one report run: the section trees, the build cursor and the portrait
    /// cache. The portrait cache is never cleared, so later runs reuse portraits that are already
    /// encoded.
    /// </summary>
    public class EffectBreakdown
    {
        /// <summary>
        /// Pixel size of each hero portrait. It is used both to scale the drawable and as the size
        /// of the render texture.
        /// </summary>
        private static readonly int PortraitWidth = 30;
        private static readonly int PortraitHeight = 20;
        /// <summary>
        /// Page template filled in by ProduceFile, which replaces $header, $contents,
        /// $suffix_table, $file_name, $plus_data and $minus_data. Its script polls the calculator
        /// box every 200 ms, turns each suffix symbol into an exponent (index i becomes e(3(i+1)),
        /// so '2M' becomes '2e6'), evaluates the result and shows it formatted and raw. An
        /// expression that gives no result turns the box pink. showHide toggles a section's
        /// contents and redraws the expander using the same markup that plusData and minusData give
        /// on the C# side.
        /// </summary>
        private static string breakdownTemplate = @"
<html>
<head>
<title>$header</title>
<style>
.expander-node {
    cursor: pointer;
    cursor: hand;    
    float: left;
    width: 20px;
    line-height: 100%;
}
.expander-node div {
    border-right: 1px solid black;
    border-bottom: 1px solid grey;
    text-align: center;
    background-color: white;
    height: 19px;
}
.expander {
    border-bottom: 1px solid grey;
}
.expander-title {
    margin-left: 25px;
}
.contents {
    margin-top: 4px;
    margin-left: 15px;
}
.section {
    border: 1px solid black;
    margin: 5px;    
}
.dps {
    color: blue;
}
.dps-big {
    font-weight:bold;
    font-size:15pt;
}
.mod {
    color: green;
}
.add {
    color: #219686;
}
.add-dps {
    color: yellow;
}
.value {
    position: absolute;
    left: 400px;
    font-family: monospace;
}
.value-pre {
    position: absolute;
    left: -200px;
    width: 200px;
    text-align: right;
    font-family: monospace;
}
.text-contents {
    padding-left: 31px;
}
.portrait {
    vertical-align: bottom;
}
.suffix {
    width: 100%;
    padding: 10px;
    box-sizing: border-box;
    background-color: #dddddd;
    position: fixed;
    top: 65px;
    left: 0px;
    z-index: 999;
}
.suffix-table, .suffix-table tr, .suffix-table td {
    border: 1px solid black;
    border-collapse: collapse;
    padding: 4px;
    position: relative;
}
.calculator {
    width: 100%;
    padding: 10px;
    box-sizing: border-box;
    background-color: #dddddd;
    z-index: 999;
    position: fixed;
    left: 0px;
    height: 60px;
}
.calculator-pos {
    position: relative;
    height: 60px;
}
.calculator-eval {
    width: 500px;
    background-color: white;
    border: 1px solid #aaaaaa;
}
</style>
<script>

function moveValues(pos)
{
    var elements = document.querySelectorAll('.value');
    for (var i = 0; i < elements.length; i++)
    {
		elements[i].style.left = pos + 'px';
    }
}

function showHide(node)
{
    var section = node.parentElement.parentElement;
	var contents = section.children[1];
	if (contents.style.display != 'none')
	{
		contents.style.display = 'none';
		node.innerHTML = '$plus_data';
	}
	else
	{
		contents.style.display = 'block';
		node.innerHTML = '$minus_data';
	}
    layoutCalculator();
}

var suffix;
var suffixTable;
window.onload = function()
{
    calculatorRes = document.getElementById('calculator-res');
    calculatorEval = document.getElementById('calculator-eval');
    setInterval(doExpression, 200);

    calculator = document.getElementById('calculator');
    calculatorPos = document.getElementById('calculator-pos');

    suffix = document.getElementById('suffix');
    suffixTable = document.querySelector('.suffix-table');
    window.addEventListener('scroll', function(e)
    {
        layoutSuffix();        
        layoutCalculator();
    });

    layoutSuffix();
    layoutCalculator();
}

var symbols = ['K', 'M', 'B', 't', 'q', 'Q', 's', 'S', 'o', 'n', 'd', 'U', 'D', 'T', 'Qt', 'Qd', 'Sd', 'St', 'O', 'N', 'v', 'c' ];
function replaceSymbols(expr, caseSensitive)
{
	for (var i = 0; i < symbols.length; i++)
	{
		var reg = new RegExp('([^a-z]|^)' + symbols[i] + '(?![a-z])', caseSensitive ? 'g' : 'gi');
		var val = 'e' + ((i + 1) * 3);
		
		var m;
		while (m = reg.exec(expr))
		{
			expr = expr.substring(0, m.index + m[0].length - symbols[i].length) + val + expr.substring(m.index + m[0].length);
		}		
	}
	return expr;
}
function fixExpression(expr)
{
	expr = replaceSymbols(replaceSymbols(expr, true), false);
	return expr;
}

var calculatorEval;
var calculatorRes;
var lastExpression = '';
function doExpression()
{
    if (calculatorEval.value != lastExpression)
    {
		var result = '';
		if (calculatorEval.value == '')
		{		
			calculatorRes.innerHTML = '';
            calculatorEval.style['background-color'] = 'white';		
			return;
		}
		
		var expr = fixExpression(calculatorEval.value);		
		
		result = undefined;
		try {
			result = eval(expr);
		} catch (e) { }
        
        if (result != undefined)
        {            
			calculatorRes.innerHTML = FormatBigNumber(result) + '  (' + result + ')';
            calculatorEval.style['background-color'] = 'white';
        }
        else
        {
            calculatorEval.style['background-color'] = 'pink';
        }
        lastExpression = calculatorEval.value;
    }
}

function FormatBigNumber(number)
{
	if (number < 0) return '-' + FormatBigNumber(Math.abs(number));

	var isWholeNumber = (Math.floor(number) == number);

	if (number < 1000)
	{
		if (isWholeNumber)
		{
			return Math.round(number).toString();
		}
		else
		{
			var decimalPlaces = (number >= 100) ? 1 : 2; // Below 100, show two decimal places. Above, only one.
			var roundMult = Math.pow(10, decimalPlaces);
			var bigRounded = Math.round(number * roundMult);
			
			// This check may be subject to imprecision?
			if (bigRounded / roundMult == Math.round(number))
			{
				// Not a whole number, but the decimal places aren't worth showing
				return Math.round(number).toString();
			}
			else
			{
				var str = bigRounded.toString();
				return str.substr(0, str.length - decimalPlaces) + '.' + str.substr(str.length - decimalPlaces);
			}
		}
	}
	
	// Determine which symbol to use
	var power = Math.floor(Math.log(number) / Math.log(1000));
	var index = Math.min(power-1, symbols.length-1);
	var amount = number / Math.pow(1000, index+1);
	var symbol = (index >= 0 && index < symbols.length) ? symbols[index] : '';
	
	// If it's too big for a symbol (or if we just WANT to)
	if (amount >= 1000)
	{
		// scientific notation
		var power = Math.floor(Math.log(number) / Math.log(10));
		var num = number / Math.pow(10, power);
		if (num == 10) {
			num = 1;
			power += 1;
		}
		var numString = '' + num;
		numString = numString.substr(0, Math.min(4, numString.length));
		return numString + 'e' + power;
		
	} 
	else 
	{
		// Format with the symbol
		// determine number of whole digits (will dictate how many decimals we show)
		var whole = Math.floor(amount);
		var amount_str = '' + whole;
		
		var decimalDivider = 100/Math.pow(10,amount_str.length-1);
		
		//round to nearest decimal place
		amount = Math.floor(amount*decimalDivider)/decimalDivider;
		
		var amountString = '' + amount;
		
		var noDecimal = amountString.replace('.','');
		if (noDecimal.length == 2) 
		{
			if (amountString.indexOf('.') != -1) amountString += '0';
			else amountString += '.0';
		}
		else if (noDecimal.length == 1) amountString += '.00';
		
		return amountString+symbol; // concat symbol
	}
}

var calculator;
var calculatorPos;
function layoutCalculator()
{    
    var calculatorRect = calculator.getBoundingClientRect();
    
    var calculatorPosRect = calculatorPos.getBoundingClientRect();

    if (calculatorPosRect.bottom > window.innerHeight)
    {
		calculator.style.bottom = '0px';
		calculator.style.top = 'auto';
    }
    else
    {
		calculator.style.bottom = 'auto';
		calculator.style.top = Math.max(100, calculatorPosRect.top) + 'px';
    }
}
function layoutSuffix()
{
    suffix.style.top = Math.max(0, 65 - window.scrollY);
	suffixTable.style.left = -window.scrollX + 'px';
}
</script>
</head>

<body style='background-color: #cccccc; font-family: arial, sans-serif; margin:0px;min-width:900px;white-space:nowrap' onresize='javascript:void(layoutCalculator())'>
<div style='margin:5px; height:150px'>
<div style='padding-bottom:10px'>
<a href='$file_name' download>Save</a>
</div>
<div style='padding-bottom:10px'>
$header
</div>
</div>
<div class='suffix' id='suffix'>
$suffix_table
</div>
<div style='margin:5px'>
$contents
</div>
<div class='calculator-pos' id='calculator-pos'>
<div class='calculator' id='calculator'>
<input type='text' placeholder='Expression Here' class='calculator-eval' id='calculator-eval'> =
<div id='calculator-res' style='padding-top:6px'></div>
</div>
</div>
</body>
</html>
";

        /// <summary>
        /// Markup for one collapsible section, with the placeholders $expander_node, $title,
        /// $contents_style and $contents. The script's showHide goes up two parents from the
        /// expander node and takes children[1], so the expander div must stay the first child of
        /// the section div and the contents div the second.
        /// </summary>
        private static string sectionTemplate = @"
<div class='section'>

    <div class='expander'>
        <div onClick='javascript:void(showHide(this))' class='expander-node'>$expander_node</div>
        <div class='expander-title'>
        $title
        </div>
    </div>

    <div class='contents' style='$contents_style'>
    $contents
    </div>

</div>
";
        /// <summary>
        /// Expander markup used in two places: Section.GetHTML picks one for the initial state, and
        /// ProduceFile puts both into showHide so that toggling produces identical markup.
        /// </summary>
        private static string plusData = "<div>+</div>";
        private static string minusData = "<div>-</div>";

        /// <summary>
        /// Decides whether a source of type T belongs to a display section. A null filter accepts
        /// every source of that type.
        /// </summary>
        private delegate bool SourceFilter<T>(T source);
        /// <summary>
        /// Produces the label for one effect line from the key and its typed source.
        /// </summary>
        private delegate string SourceNamer<T>(EffectKey effect, T source);

        /// <summary>
        /// Bundles what is needed to repeat a calculation exactly as the header did (owner
        /// collection, groups, starting value), so category and per-key values differ from the
        /// total only by the filter applied.
        /// </summary>
        private class EffectSection
        {
            public EffectKeyCollection Owner;
            public List<EffectKeyApplicationGroup> Groups;
            public double InitialValue;
        }

        /// <summary>
        /// Describes one category level. Keys that pass Filter are grouped under Name, and
        /// SubSections split those same keys further in the recursion.
        /// </summary>
        private class DisplaySection<T>
        {
            public string Name;
            public SourceNamer<T> SourceName;
            public SourceFilter<T> Filter;
            public List<DisplaySection<T>> SubSections = new List<DisplaySection<T>>();
        }

        /// <summary>
        /// Common base of Text and Section. Parent is what EndSection climbs back to.
        /// </summary>
        private abstract class Contents
        {
            public readonly Section Parent;

            public abstract string GetHTML();

            public Contents(Section parent)
            {
                Parent = parent;
            }
        }

        /// <summary>
        /// One row of the report: a label plus an optional value column. ValuePre is the operator
        /// ("x" or "+") drawn just left of the value.
        /// </summary>
        private struct Line
        {
            public string Text;
            public string ValuePre;
            public string Value;

            public Line(string text)
            {
                Text = text;
                ValuePre = null;
                Value = null;
            }
            public Line(string text, string value)
            {
                Text = text;
                ValuePre = null;
                Value = value;
            }
            public Line(string text, string valuePre, string value)
            {
                Text = text;
                ValuePre = valuePre;
                Value = value;
            }

            /// <summary>
            /// With no Value only the text is returned, and ValuePre is emitted only when Value is
            /// also set. The value span uses the absolutely positioned 'value' class, so values
            /// line up in one column that the page's moveValues can shift.
            /// </summary>
            public string MakeStringFromLine(string textClass = null)
            {
                string str = string.Empty;
                if (textClass == null)
                {
                    str = Text;
                }
                else
                {
                    str = "<span class='" + textClass + "'>" + Text + "</span>";
                }

                if (Value != null)
                {
                    str += "<span class='value'>";
                    if (ValuePre != null)
                    {
                        str += "<span class='value-pre'>" + ValuePre + "</span>";
                    }

                    str += Value + "</span>";
                }
                return str;
            }
        }
        /// <summary>
        /// A run of consecutive lines inside a section, rendered with &lt;br&gt; between them and
        /// no expander of its own.
        /// </summary>
        private class Text : Contents
        {
            private List<Line> contents = new List<Line>();

            public Text(Section parent) : base (parent) { }

            public void AddLine(Line line)
            {
                contents.Add(line);
            }

            public override string GetHTML()
            {
                // Each line is wrapped in 'text-contents', whose left padding lines the text up
                // with the section titles next to the expanders.
                return string.Join("<br>", contents.Select((line) => "<span class='text-contents'>" + line.MakeStringFromLine() + "</span>").ToArray());
            }
        }

        /// <summary>
        /// One collapsible node. opened selects the initial expander symbol and contents display,
        /// and only root sections are created opened.
        /// </summary>
        private class Section : Contents
        {
            private Line line;
            private List<Contents> contents = new List<Contents>();
            private bool opened;

            public Section(Section parent, Line line, bool opened = false) : base (parent)
            {
                this.line = line;
                this.opened = opened;
            }

            public void AddSection(Section section)
            {
                contents.Add(section);
            }

            /// <summary>
            /// Lines added one after another share a single Text block. A section added in between
            /// starts a new block, so rendering keeps lines and sections in the order they were
            /// added.
            /// </summary>
            public void AddLine(Line line)
            {
                if (contents.Count == 0 || !(contents.Last() is Text))
                {
                    contents.Add(new Text(this));
                }

                var text = contents.Last() as Text;
                text.AddLine(line);
            }

            /// <summary>
            /// Children are rendered first, recursively. $contents is replaced last, so the earlier
            /// Replace calls work on this section's template alone and not on the children's
            /// markup.
            /// </summary>
            public override string GetHTML()
            {
                string subContents = string.Join("\n\n", contents.Select((content) => content.GetHTML()).ToArray());
                string result = sectionTemplate.Replace("$title", line.MakeStringFromLine());
                if (opened)
                {
                    result = result.Replace("$expander_node", minusData).Replace("$contents_style", "display:block");
                }
                else
                {
                    result = result.Replace("$expander_node", plusData).Replace("$contents_style", "display:none");
                }
                result = result.Replace("$contents", subContents);
                return result;
            }
        }

        /// <summary>
        /// Maps each group type to its line formatter. Every GroupType used in a lookup must have
        /// an entry here, otherwise the dictionary lookup throws. The constructor registers all
        /// four.
        /// </summary>
        private Dictionary<GroupType, ValueDisplayer> valueDisplayerByType = new Dictionary<GroupType, ValueDisplayer>();

        private CrusadersGameController controller;
        private ActiveCampaignData activeCampaign;
        private UserData userData;
        /// <summary>
        /// Build cursor: the section that StartSection, AddLine and AddSection currently write
        /// into.
        /// </summary>
        private Section current;

        /// <summary>
        /// Base64 PNG portrait for each hero ID. BreakdownDPS indexes it for every unbenched hero,
        /// so GetHeroGraphics must have filled those entries first.
        /// </summary>
        private Dictionary<int, string> heroPortraitsEncoded = new Dictionary<int, string>();
        /// <summary>
        /// Counts the portrait loads still pending and calls the stored callback through Init,
        /// Wait, WaitDone and Go.
        /// </summary>
        private CountWaiter graphicWaiter = new CountWaiter(CountWaiter.CountWaiterMode.WaitForGo);

        /// <summary>
        /// Root sections, one per breakdown, rendered in the order they were added.
        /// </summary>
        private List<Section> allContents = new List<Section>();

        private delegate Line ValueDisplayer(string text, double value);

        /// <summary>
        /// Mult_Mult and Mult_MultAddGroups both show "x" lines, Mult_Add shows "+" lines and
        /// AddDPS shows "+ ... DPS" lines.
        /// </summary>
        public EffectBreakdown(CrusadersGameController controller)
        {
            this.controller = controller;
            this.activeCampaign = controller.ActiveCampaignData;
            this.userData = controller.UserData;

            valueDisplayerByType[GroupType.Mult_Mult] = GetMultLine;
            valueDisplayerByType[GroupType.Mult_MultAddGroups] = GetMultLine;
            valueDisplayerByType[GroupType.Mult_Add] = GetAddLine;
            valueDisplayerByType[GroupType.AddDPS] = GetAddDPSLine;
        }

        /// <summary>
        /// Returns before the report exists: the breakdown runs from the waiter's callback after
        /// the portraits load.
        /// </summary>
        public void ProduceBreakdown()
        {
            GetHeroGraphics(ProduceBreakdownWithGraphics);
        }

        /// <summary>
        /// Clearing allContents keeps a repeated run from appending the trees of an earlier run.
        /// Each breakdown adds its own root through InitRootSection.
        /// </summary>
        private void ProduceBreakdownWithGraphics()
        {
            allContents.Clear();
            BreakdownDPS();
            BreakdownGold();

            ProduceFile();
        }

        /// <summary>
        /// The tree holds the global DPS multipliers, then a Crusaders section with one entry per
        /// unbenched hero, then an Additional section with each hero's added DPS. Per-hero DPS is
        /// the base DPS at the hero's level passed through HeroDpsMult and HeroDpsMultAdd. Added
        /// DPS starts from 0.0 and goes through HeroDpsAdd.
        /// </summary>
        private void BreakdownDPS()
        {
            // Initialize a breakdown of the totalDPS and Crusaders DPS

            // Base the breakdown off of the global DPS

            InitRootSection(GetTotalDPSLine("Total DPS", "DPS", activeCampaign.BaseDPS));

            // Starting from 1.0 makes the processed value the multiplier itself rather than a DPS
            // figure.
            BreakdownEffect("<span style='color:#bd8010'>Global DPS Mult</span>",
                activeCampaign.EffectKeys,
                new List<EffectKeyApplicationGroup>(){ EffectKeyCollection.GlobalDpsMult },
                1.0, GroupType.Mult_Mult
                );

            BreakdownEffect("<span style='color:#ff4500'>Global DPS Mult Add</span>",
                activeCampaign.EffectKeys,
                new List<EffectKeyApplicationGroup>(){ EffectKeyCollection.GlobalDpsMultAdd },
                1.0, GroupType.Mult_MultAddGroups
                );

            // For each heroID, what is their total DPS
            Dictionary<int, double> dpsByHero = new Dictionary<int, double>();
            // Both dictionaries are keyed by hero ID and filled with Add, which throws on a
            // duplicate ID.
            Dictionary<int, double> addedDPSByHero = new Dictionary<int, double>();
            // Benched heroes are skipped here and in both display loops below, matching the filter
            // in GetHeroGraphics so every hero that is shown has a portrait.
            foreach (var hero in userData.HeroHandler.Heroes)
            {
                if (hero.Benched) continue;

                dpsByHero.Add(hero.Def.ID, hero.EffectKeys.ProcessValueWithEffectGroups(
                        new List<EffectKeyApplicationGroup>() {
                            EffectKeyCollection.HeroDpsMult,
                            EffectKeyCollection.HeroDpsMultAdd
                        },
                        hero.Def.GetBaseDPSAtLevel(hero.Level),
                        new EffectKeyQueryParams(controller, false)
                    ));

                addedDPSByHero.Add(hero.Def.ID, hero.EffectKeys.ProcessValueWithEffectGroups(
                        new List<EffectKeyApplicationGroup>() {
                            EffectKeyCollection.HeroDpsAdd
                        },
                        0.0,
                        new EffectKeyQueryParams(controller, false)
                    ));
            }

            // The header total is the sum of the per-hero values computed above, not a separate
            // calculation.
            StartSection(GetDPSLine("Crusaders", "DPS", dpsByHero.Values.Sum()));
            foreach (var hero in userData.HeroHandler.Heroes)
            {
                if (hero.Benched) continue;
                // The portrait is embedded inline as a data URI, so the saved HTML needs no image
                // files beside it.
                string portrait = "<img class='portrait' src='data:image/png;base64," + heroPortraitsEncoded[hero.Def.ID] + "'>";

                // Each hero section starts with a plain Base line, and BreakdownEffect adds the
                // two multiplier subsections under it.
                StartSection(GetDPSLine(portrait + hero.Def.Name, "DPS", dpsByHero[hero.Def.ID]));
                AddLine(GetDPSLine("Base", "DPS", hero.Def.GetBaseDPSAtLevel(hero.Level)));
                BreakdownEffect("DPS Mult",
                    hero.EffectKeys,
                    new List<EffectKeyApplicationGroup>() { EffectKeyCollection.HeroDpsMult },
                    1.0, GroupType.Mult_Mult
                    );

                BreakdownEffect("DPS Mult Add",
                    hero.EffectKeys,
                    new List<EffectKeyApplicationGroup>() { EffectKeyCollection.HeroDpsMultAdd },
                    1.0, GroupType.Mult_MultAddGroups
                    );
                EndSection();
            }
            EndSection();

            // The added DPS comes from HeroDpsAdd only, which the per-hero DPS above does not
            // include.
            StartSection(GetAddDPSLine("Additional", addedDPSByHero.Values.Sum()));
            foreach (var hero in userData.HeroHandler.Heroes)
            {
                if (hero.Benched) continue;
                string portrait = "<img class='portrait' src='data:image/png;base64," + heroPortraitsEncoded[hero.Def.ID] + "'>";

                StartSection(GetAddDPSLine(portrait + hero.Def.Name, addedDPSByHero[hero.Def.ID]));
                BreakdownEffect("Added DPS",
                    hero.EffectKeys,
                    new List<EffectKeyApplicationGroup>() { EffectKeyCollection.HeroDpsAdd },
                    0.0, GroupType.AddDPS
                    );
                EndSection();
            }
            EndSection();
        }

        private void BreakdownGold()
        {
            // The root shows the campaign's GoldMultiplier as the total. The two sections below
            // recompute its parts from the campaign's effect keys.
            InitRootSection(GetTotalMultLine("Total Gold Bonus", activeCampaign.GoldMultiplier));
            BreakdownEffect("<span style='color:#ff4500'>Gold Mult Add</span>",
                activeCampaign.EffectKeys,
                new List<EffectKeyApplicationGroup>(){ EffectKeyCollection.GoldMultAdd },
                1.0, GroupType.Mult_MultAddGroups
                );
            BreakdownEffect("<span style='color:#bd8010'>Gold Mult</span>",
                activeCampaign.EffectKeys,
                new List<EffectKeyApplicationGroup>(){ EffectKeyCollection.GoldMultMult },
                1.0, GroupType.Mult_Mult
                );
        }

        /// <summary>
        /// Adds a section showing the value of effectGroups over owner, split into one entry per
        /// effect pool. Pools whose name is matched below are split further into categories by
        /// source type, and any other pool gets a single line. Every value comes from the same
        /// ProcessValueWithEffectGroups call with a different filter, so all of them follow the
        /// same rules as the header total.
        /// </summary>
        private void BreakdownEffect(string title, EffectKeyCollection owner, List<EffectKeyApplicationGroup> effectGroups, double initialValue, GroupType groupType)
        {
            // Putting the keys in a set counts each key once and lets GetDisplaySections remove
            // the keys it claims.
            var effects = new HashSet<EffectKey>(owner.GetEffectsForOutput(effectGroups, EffectKeyCollection.ParentMode.IncludeParents, null));

            var byGroup = new Dictionary<string, HashSet<EffectKey>>();

            // Returning before StartSection adds nothing at all, so no matching EndSection is
            // needed and the cursor is left where it was.
            if (effects.Where((effect) => effect.AllowForQuery(new EffectKeyQueryParams(controller, false))).None()) return;

            // The header value runs the groups with no filter: the full total for this effect.
            StartSection(valueDisplayerByType[groupType](title, owner.ProcessValueWithEffectGroups(effectGroups, initialValue, new EffectKeyQueryParams(controller, false))));

            // Keys are grouped by their parent effect's pool name, and each pool becomes one line
            // or one set of subsections.
            foreach (var effect in effects)
            {
                if (!byGroup.ContainsKey(effect.ParentEffect.PoolName))
                {
                    byGroup.Add(effect.ParentEffect.PoolName, new HashSet<EffectKey>());
                }
                byGroup[effect.ParentEffect.PoolName].Add(effect);
            }


            foreach (string poolName in byGroup.Keys)
            {
                // The same calculation restricted to keys whose parent pool is this one, used for
                // the single-line display.
                var value = owner.ProcessValueWithEffectGroups(effectGroups, initialValue, new EffectKeyQueryParams(controller, false, filterFunc: (effect) => effect.ParentEffect.PoolName == poolName));

                EffectSection effectSection = new EffectSection
                {
                    Groups = effectGroups,
                    InitialValue = initialValue,
                    Owner = owner
                };

                // Stays null for a pool name not handled below, which then gets one line with the
                // pool name as its label.
                List<Section> subSections = null;
                switch (poolName)
                {
                    // Loot with a nonzero HeroID goes under "Loot", and loot with HeroID 0 goes
                    // under "Trinkets".
                    case "LootDef": // split into hero & trinket categories
                        var lootSections = new List<DisplaySection<LootDef>>()
                        {
                            new DisplaySection<LootDef>() { Filter = (def) => def.HeroID != 0, Name = "Loot", SourceName = (e, def) => def.Name },
                            new DisplaySection<LootDef>() { Filter = (def) => def.HeroID == 0, Name = "Trinkets", SourceName = (e, def) => def.Name },
                        };
                        // GetDisplaySections removes the keys it claims from byGroup[poolName], so
                        // list order decides which category claims a key first.
                        subSections = GetDisplaySections(effectSection, byGroup[poolName], groupType, lootSections);
                        break;

                    case "AchievementDef":

                        var achievementSections = new List<DisplaySection<AchievementDef>>()
                        {
                            new DisplaySection<AchievementDef>() { Name = "Achievements", SourceName = (e, def) => def.Name },
                        };
                        
                        subSections = GetDisplaySections(effectSection, byGroup[poolName], groupType, achievementSections);
                        break;

                    case "UpgradeDef":

                        var upgradeSections = new List<DisplaySection<UpgradeDef>>()
                        {
                            new DisplaySection<UpgradeDef>() {
                                Name = "Upgrades",
                                SourceName = (e, def) => def.Name
                            },
                        };
                        subSections = GetDisplaySections(effectSection, byGroup[poolName], groupType, upgradeSections);
                        break;

                    case "BuffDef":

                        var buffSections = new List<DisplaySection<BuffDef>>()
                        {
                            new DisplaySection<BuffDef>() { Name = "Buffs", SourceName = (e, def) => def.Name },
                        };
                        subSections = GetDisplaySections(effectSection, byGroup[poolName], groupType, buffSections);
                        break;

                    // One subsection is built per event in the user's special event list, each
                    // matching only its own handler.
                    case "SpecialEventHandler":

                        var eventSubSections = new List<DisplaySection<SpecialEventHandler>>();
                        foreach (var evt in controller.UserData.SpecialEvents.Events)
                        {
                            // Each filter captures its own copy, so every lambda compares against
                            // a different event rather than against one shared loop variable.
                            var cEvt = evt;
                            eventSubSections.Add(new DisplaySection<SpecialEventHandler>()
                            {
                                Name = evt.Name,
                                Filter = (e) => e == cEvt,
                                SourceName = (e, handler) => "Buff on " + CrusadersObjects.GetThisAs<Hero>((ICrusadersObject)e.Target).Def.Name
                            });
                        }

                        // Under "Events", keys that no event subsection claims are listed by
                        // handler name. Claimed keys appear in their event's subsection, labelled
                        // by the hero their target is cast to.
                        var eventSections = new List<DisplaySection<SpecialEventHandler>>()
                        {
                            new DisplaySection<SpecialEventHandler>() { Name = "Events", SourceName = (e, handler) => handler.Name, SubSections = eventSubSections },
                        };
                        subSections = GetDisplaySections(effectSection, byGroup[poolName], groupType, eventSections);
                        break;
                        
                }

                if (subSections == null)
                {
                    AddLine(valueDisplayerByType[groupType](poolName, value));
                }
                else
                {
                    // The prebuilt sections are attached to the section opened at the header. They
                    // are not pushed on the cursor, so no EndSection is needed for them.
                    foreach (var section in subSections)
                    {
                        AddSection(section);
                    }
                }
            }

            if (byGroup.Count == 0)
            {
                AddLine(new Line("None"));
            }

            // Closes the section opened at the header, returning the cursor to the caller's
            // section.
            EndSection();
        }

        /// <summary>
        /// True only when the key's source is of type T and the section's filter, if any, accepts
        /// it. The type test keeps each generic call to sources of its own pool's type.
        /// </summary>
        private bool FilterEffect<T>(EffectKey effectKey, DisplaySection<T> displaySection) where T : class
        {
            if (effectKey.Source is T)
            {
                T source = effectKey.Source as T;
                if (displaySection.Filter == null || displaySection.Filter(source))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// For each display section in order, collects the keys it accepts, computes their combined
        /// value, then removes them from effectKeys so later display sections cannot list them
        /// again. Display sections that match no keys are left out. Nested levels get Mult_Add in
        /// place of Mult_MultAddGroups, so their values are shown as increments and not
        /// multipliers.
        /// </summary>
        private List<Section> GetDisplaySections<T>(EffectSection effectSection, HashSet<EffectKey> effectKeys, GroupType groupType, List<DisplaySection<T>> displaySections) where T : class
        {
            var subGroupType = (groupType == GroupType.Mult_MultAddGroups ? GroupType.Mult_Add : groupType);
            var sections = new List<Section>();
            foreach (var displaySection in displaySections)
            {
                var sectionEffectKeys = new HashSet<EffectKey>(
                    effectKeys.Where(
                        // Filter for our effect sources
                        effectKey => FilterEffect(effectKey, displaySection)));

                if (sectionEffectKeys.Count > 0)
                {
                    // Process this effect through the effect sources
                    var categoryValue = effectSection.Owner.ProcessValueWithEffectGroups(effectSection.Groups, effectSection.InitialValue,
                        new EffectKeyQueryParams(controller, false, 
                            filterFunc: effect => (sectionEffectKeys.Contains(effect))));

                    // Remove these effectKeys from the main effectKeys so we can just display the remaining entries
                    effectKeys.RemoveRange(sectionEffectKeys);

                    // Recurse on the remaining effectKeys for any subSection displays
                    var subSections = GetDisplaySections(effectSection, sectionEffectKeys, subGroupType, displaySection.SubSections);

                    // Add the effect source sources themselves
                    var individuals = GetIndividualEffectInfo(effectSection, sectionEffectKeys, displaySection.SourceName);

                    // The recursion runs before GetIndividualEffectInfo and removes the keys that
                    // subsections claim from sectionEffectKeys. Individual lines therefore list
                    // only the keys that no subsection took.
                    sections.Add(CreateSectionFromList(displaySection.Name, subSections, individuals, groupType, subGroupType, categoryValue));
                }
            }

            return sections;
        }

        private Section CreateSectionFromList(string name, List<Section> subsections, List<Pair<string, double>> values, GroupType groupType, GroupType subType, double categoryValue)
        {
            // For Mult_Add the header shows the category value less 1, so a category value of 1.75
            // appears as +0.75. A Mult_MultAddGroups header keeps the full 1.75 on an "x" line.
            var section = new Section(current, valueDisplayerByType[groupType](name, groupType == GroupType.Mult_Add ? categoryValue - 1 : categoryValue));
            foreach (var subsection in subsections)
            {
                section.AddSection(subsection);
            }

            // Each individual value comes from running the groups from 1.0 with that one key, so
            // it already includes the base of 1. The base is shown once here and 1 is taken off
            // each entry. For example, sources of 1.5 and 1.25 are listed as Base 1, +0.5 and
            // +0.25. Nested sections receive Mult_Add as groupType, so they get no base line but
            // still have 1 taken off each entry.
            if (groupType == GroupType.Mult_MultAddGroups)
            {
                // The base line uses the child formatter, so it appears as "+ 1" among the
                // increments below it.
                section.AddLine(valueDisplayerByType[subType]("Base", 1.0));
            }

            foreach (var pair in values)
            {
                double incValue = pair.Second;
                if (groupType == GroupType.Mult_MultAddGroups || groupType == GroupType.Mult_Add)
                {
                    // Subtract 1 for mult add because 1 is not a "mult", it's "base"
                    incValue -= 1;
                }
                // The child formatter is used, so under a Mult_MultAddGroups header the entries
                // show as "+" lines and not "x".
                section.AddLine(valueDisplayerByType[subType](pair.First, incValue));
            }
            return section;
        }

        /// <summary>
        /// Returns one label and value for each key whose source is of type T and that passes
        /// AllowForQuery. There can therefore be fewer entries than keys. Each value re-runs the
        /// groups from the initial value with only that one key allowed.
        /// </summary>
        private List<Pair<string, double>> GetIndividualEffectInfo<T>(EffectSection section, HashSet<EffectKey> effectKeys, SourceNamer<T> sourceName) where T : class
        {
            var list = new List<Pair<string, double>>();
            foreach (var effectKey in effectKeys)
            {
                if (effectKey.Source is T && effectKey.AllowForQuery(new EffectKeyQueryParams(controller, false)))
                {
                    var source = effectKey.Source as T;
                    var incValue = section.Owner.ProcessValueWithEffectGroups(section.Groups, section.InitialValue,
                        new EffectKeyQueryParams(controller, false, filterFunc: (e) => e == effectKey));

                    list.Add(new Pair<string, double>(sourceName(effectKey, source), incValue));
                }
            }
            return list;
        }

        /// <summary>
        /// Shows the abbreviated form followed by the raw double in parentheses, the same layout
        /// the page's calculator uses.
        /// </summary>
        private string FormatNumber(double number)
        {
            return Utils.FormatBigNumber(number, false) + "  (" + number + ")";
        }

        private Line GetDPSLine(string text, string valType, double val)
        {
            return new Line(text, "<span class='dps'>" + FormatNumber(val) + " " + valType + "</span>");
        }

        /// <summary>
        /// Large navy and blue styling marks the root line of the DPS tree. There is no operator in
        /// front of the value.
        /// </summary>
        private Line GetTotalDPSLine(string text, string valType, double val)
        {
            return new Line("<span class='dps-big' style='color:navy'>" + text + "</span>", " <span class='dps-big' style='color:blue'>" + FormatNumber(val) + " " + valType + "</span>");
        }

        /// <summary>
        /// Root line of a multiplier tree, with an "x" drawn before the large green value.
        /// </summary>
        private Line GetTotalMultLine(string text, double val)
        {
            return new Line("<span class='dps-big' style='color:#009900'>" + text + "</span>", "x", " <span class='dps-big' style='color:green'>" + FormatNumber(val) + "</span>");
        }

        private Line GetMultLine(string text, double mult)
        {
            return new Line(text, "x", "<span class='mod'>" + FormatNumber(mult) + "</span>");
        }

        private Line GetAddLine(string text, double add)
        {
            return new Line(text, "+", "<span class='add'>" + FormatNumber(add) + "</span>");
        }

        private Line GetAddDPSLine(string text, double add)
        {
            return new Line(text, "+", "<span class='add-dps'>" + FormatNumber(add) + " DPS</span>");
        }

        #region Process
        /// <summary>
        /// Selects how a value is shown and how 1 is handled. Mult_Mult values are plain
        /// multipliers. Mult_MultAddGroups values are multipliers whose parts are listed as a base
        /// of 1 plus increments. Mult_Add values are increments with 1 taken off. AddDPS values are
        /// flat DPS counted from 0.
        /// </summary>
        enum GroupType
        {
            Mult_Mult,
            Mult_MultAddGroups,
            Mult_Add,
            AddDPS,
        }
        #endregion

        #region Hero Portrait Gathering
        /// <summary>
        /// Starts a load only for unbenched heroes that have no cached portrait. Wait is called
        /// before heroPortrait.Init, so the count is raised before that portrait's OnLoaded can
        /// call WaitDone. Go is called after the loop, once every load has been counted.
        /// </summary>
        private void GetHeroGraphics(Action produceBreakdownWithGraphics)
        {
            graphicWaiter.Init(produceBreakdownWithGraphics);
            foreach (var hero in userData.HeroHandler.Heroes)
            {
                if (hero.Benched) continue;
                if (!heroPortraitsEncoded.ContainsKey(hero.Def.ID))
                {
                    var heroPortrait = new HeroPortrait();
                    heroPortrait.OnLoaded += PortraitLoaded;

                    graphicWaiter.Wait();
                    heroPortrait.Init(hero, PortraitWidth, PortraitHeight);
                }
            }
            graphicWaiter.Go();
        }

        /// <summary>
        /// Renders the loaded portrait into a PortraitWidth by PortraitHeight texture and caches it
        /// as base64 PNG. The scale keeps the aspect ratio and fits the larger side: bounds of
        /// 60x60 give min(30/60, 20/60) = 1/3, so 20x20, and X shifts by (30 - 20)/2 = 5 to center
        /// it.
        /// </summary>
        private void PortraitLoaded(HeroPortrait p)
        {
            var drawable = p.PortraitDrawable;

            var rect = drawable.GetBounds();
            float scaleFactor = Math.Min(PortraitWidth/rect.width, PortraitHeight/rect.height);
            drawable.ScaleX = drawable.ScaleY = scaleFactor;
            rect = Utils.ScaleRect(rect, scaleFactor, scaleFactor);
            // The camera below renders only this layer's bit, so other drawables under the root
            // are left out of the texture.
            drawable.Layer = OrthoCamera.RenderToTextureLayer;

            // The drawable is attached only for the render and removed again right after.
            Drawable.Root.addChild(drawable);
            drawable.X = -rect.xMin + (PortraitWidth - rect.width)/2f;
            drawable.Y = -rect.yMin + (PortraitHeight - rect.height)/2f;
            
            drawable.MatchToSprite(false);

            // Sorting and updating transforms first makes the render use the new scale and
            // position.
            Drawable.Root.SortUpdate(Drawable.MaxOrderRange);
            Drawable.Root.UpdateTransformsForCache();
            var texture = GameSettings.Default2DCamera.RenderToTexture(1 << OrthoCamera.RenderToTextureLayer, PortraitWidth, PortraitHeight);
            drawable.RemoveFromParent();

            // WaitDone comes after the cache entry is stored, because the breakdown reads that
            // entry.
            heroPortraitsEncoded[p.Hero.Def.ID] = Convert.ToBase64String(texture.EncodeToPNG());

            graphicWaiter.WaitDone();
        }
        #endregion

        #region Building HTML
        /// <summary>
        /// Starts a new tree and adds it to allContents. The root is created opened and has no
        /// parent.
        /// </summary>
        private void InitRootSection(Line rootLine)
        {
            current = new Section(null, rootLine, true);
            allContents.Add(current);
        }

        /// <summary>
        /// Opens a child of the current section and makes it current, so it must be paired with
        /// EndSection.
        /// </summary>
        private void StartSection(Line line)
        {
            var subsection = new Section(current, line);
            current.AddSection(subsection);
            current = subsection;
        }

        /// <summary>
        /// Returns to the parent section. At a root it does nothing, so an extra call leaves the
        /// cursor on the root.
        /// </summary>
        private void EndSection()
        {
            if (current.Parent != null)
            {
                current = current.Parent;
            }
        }

        private void AddLine(Line line)
        {
            current.AddLine(line);
        }

        /// <summary>
        /// Attaches a prebuilt section without moving the cursor, unlike StartSection.
        /// </summary>
        private void AddSection(Section section)
        {
            current.AddSection(section);
        }
        #endregion

        #region File Output
        /// <summary>
        /// Builds a name from the user ID and the current time to the minute inside the temporary
        /// cache folder. A name that already exists gets a suffix: ten names are tried, from no
        /// suffix through "_0" to "_8". If all are taken it returns null.
        /// </summary>
        private string GetTempFilename(DateTime now)
        {
            string suffix = string.Empty;
            for (int i = 0; i < 10; i++)
            {
                string str = string.Format("{0:d2}-{1:d2}-{2:d4}_{3:d2}-{4:d2}", now.Month, now.Day, now.Year, now.Hour, now.Minute);
                string filepath = Application.temporaryCachePath + "/Breakdown_U" + GameSettings.UserID + "_" + str + suffix + ".html";
                if (!System.IO.File.Exists(filepath)) return filepath;
                suffix = "_" + i;
            }
            return null;
        }

        /// <summary>
        /// Renders every root section, fills the page template and writes the page only when a free
        /// file name was found. The suffix table pairs each symbol in Utils.symbols with 10 to the
        /// power 3(i+1), the same scale the page's calculator applies.
        /// </summary>
        private void ProduceFile()
        {
            var now = DateTime.Now;
                        
            string title = "DPS Breakdown of User " + GameSettings.UserID + ", Lvl " + activeCampaign.CurrentAreaLevel + " of "
                            + activeCampaign.CurrentObjective.Name + " (" + activeCampaign.CurrentObjective.Name + ") " + now.ToString("D") + " " + now.ToString("T");

            string contents = string.Empty;
            foreach (var section in allContents)
            {
                contents += section.GetHTML();
            }

            string text = breakdownTemplate.Replace("$contents", contents).Replace("$header", title);

            string filepath = GetTempFilename(now);
            
            string suffixTable = "<table class='suffix-table'><tr>";
            foreach (var suffix in Utils.symbols)
            {
                suffixTable += "<td>" + suffix + "</td>";
            }
            suffixTable += "</tr><tr>";
            for (int i = 0; i < Utils.symbols.Length; i++)
            {
                suffixTable += "<td>10<sup>" + ((i + 1) * 3) + "</sup></td>";
            }
            suffixTable += "</tr></table>";


            text = text.Replace("$suffix_table", suffixTable);
            text = text.Replace("$plus_data", plusData).Replace("$minus_data", minusData);
            if (filepath != null)
            {
                // Only the bare file name goes into the Save link, which works because the link is
                // resolved relative to the page's own folder.
                text = text.Replace("$file_name", System.IO.Path.GetFileName(filepath));
                Debug.Log("Breakdown: " + filepath);
                System.IO.File.WriteAllText(filepath, text);
                // The written page is then opened by its local path.
                Application.OpenURL(filepath);
            }
        }
        #endregion
    }
}
